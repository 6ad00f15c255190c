using System;
using System.Web;

namespace RenmeDor.Subscription
{
    public class JobEngine
    {
        public JobEngine(HttpContext context)
        {
        }

        public void Start()
        {
            throw new NotImplementedException();
        }
    }
}
