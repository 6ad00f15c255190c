/*
 * Wraps any object and reaches its public members by name through reflection, so callers can read,
 * write and call them without compile-time types. The indexers get and set properties, with or
 * without index arguments. ContainsProperty and ContainsMethod report whether a member exists, and
 * Invoke and InvokeAncestor call methods. A name that is not found gives null on read and does
 * nothing on write. A null Target makes every member throw NullReferenceException.
 */
using System;
using System.Reflection;

namespace RenmeDor
{
    public class ObjectProxy
    {
        object _target;

        public ObjectProxy(object target)
        {
            _target = target;
        }

        public object Target
        {
            set { _target = value; }
            get { return _target; }
        }

        public object this[string propName]
        {
            get
            {
                PropertyInfo prop = _target.GetType().GetProperty(propName);
                return prop == null ? null : prop.GetValue(_target, null);
            }
            set
            {
                PropertyInfo prop = _target.GetType().GetProperty(propName);
                if (prop != null)
                    prop.SetValue(_target, value, null);
            }
        }

        public object this[string propName, object[] index]
        {
            get
            {
                PropertyInfo prop = _target.GetType().GetProperty(propName);
                return prop == null ? null : prop.GetValue(_target, index);
            }
            set
            {
                PropertyInfo prop = _target.GetType().GetProperty(propName);
                if (prop != null)
                    prop.SetValue(_target, value, index);
            }
        }

        public bool ContainsProperty(string propName)
        {
            return _target.GetType().GetProperty(propName) != null;
        }

        public bool ContainsMethod(string methodName)
        {
            return _target.GetType().GetMethod(methodName) != null;
        }

        public object Invoke(string methodName)
        {
            // Passes a null argument array, which reflection accepts for a method with no
            // parameters.
            return Invoke(methodName, null);
        }

        public object Invoke(string methodName, params object[] parameters)
        {
            // A lookup by name alone throws AmbiguousMatchException when the type has overloads
            // with that name. InvokeAncestor matches on argument types to avoid this.
            MethodInfo md = _target.GetType().GetMethod(methodName);
            return md == null ? null : md.Invoke(_target, parameters);
        }

        public object InvokeAncestor(string methodName, object[] parameters)
        {
            // Argument types are taken from the runtime types of the values, so any null element
            // makes Type.GetTypeArray throw. A null array matches a parameterless method.
            MethodInfo md = _target.GetType().GetMethod(methodName, parameters == null ? new Type[] { } : Type.GetTypeArray(parameters));
            return md == null ? null : md.Invoke(_target, parameters);
        }
    }
}
