using System;
using System.Web;
using System.Web.Caching;
using RenmeDor.Adapter.StdInterface;

namespace RenmeDor.OEMServices
{
    /// <summary>
    /// The token of an OEM sign-in: its id names the cached impersonation context that each
    /// call validates and runs as.
    /// </summary>
    public class SecurityContext : BaseState
    {
        public int Id;

        public SecurityContext()
        {
        }

        public SecurityContext(int id)
        {
            Id = id;
        }

        public SecurityContext(bool success)
            : base(success)
        {
        }

        public SecurityContext(Exception e)
            : base(e)
        {
        }

        public static string GetCacheKey(int id)
        {
            return "___SecurityContext" + id;
        }

        public static void CacheContext(int id, ImpersonationContext context, TimeSpan slidingExpiration)
        {
            HttpRuntime.Cache.Insert(GetCacheKey(id), context, null, Cache.NoAbsoluteExpiration, slidingExpiration);
        }

        public static void Validate(SecurityContext context)
        {
            if (context == null)
            {
                throw new Exception("Invalid security context.");
            }
            Validate(context.Id);
        }

        /// <summary>
        /// Throws when the context is unknown or expired; else the request runs as the account that
        /// signed in.
        /// </summary>
        public static void Validate(int contextId)
        {
            ImpersonationContext context = HttpRuntime.Cache[GetCacheKey(contextId)] as ImpersonationContext;
            if (context == null || !new ImpersonationContext(context.Account, context.Password).Impersonate())
            {
                throw new Exception("Invalid security context.");
            }
        }

        /// <summary>
        /// Ends the sign-in: the context is no longer valid.
        /// </summary>
        public void Undo()
        {
            HttpRuntime.Cache.Remove(GetCacheKey(Id));
        }
    }
}
