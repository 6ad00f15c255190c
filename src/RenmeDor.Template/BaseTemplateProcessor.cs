using System;
using System.Linq;
using System.Reflection;
using RenmeDor.Essential;
using RenmeDor.UIFramework;

namespace RenmeDor.Template
{
    /// <summary>
    /// The server side of a template that AJAX requests reach by the template's name
    /// (RenmeDor.Template.{name}TemplateProcessor in the assembly RenmeDor.Template): a request's
    /// command calls the processor's public method of that name, which takes the request.
    /// </summary>
    public abstract class BaseTemplateProcessor
    {
        public AjaxResponse Dispatch(DynamicObject request)
        {
            string command = request.GetString("command");
            MethodInfo method = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => string.Equals(m.Name, command, StringComparison.OrdinalIgnoreCase)
                && m.ReturnType == typeof(AjaxResponse) && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(DynamicObject));
            if (method == null)
            {
                throw new NotSupportedException(string.Format("The template {0} has no command {1}.", GetType().Name, command));
            }
            try
            {
                return (AjaxResponse)method.Invoke(this, new object[] { request });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}
