using System;
using System.Web;

namespace RenmeDor.Subscription
{
    public class ProcessEngine
    {
        public ProcessEngine(HttpContext context)
        {
        }

        public void Start()
        {
            throw new NotImplementedException();
        }
    }
}
