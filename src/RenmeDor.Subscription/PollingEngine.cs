using System;
using System.Web;

namespace RenmeDor.Subscription
{
    public class PollingEngine
    {
        public PollingEngine(HttpContext context)
        {
        }

        public void Start()
        {
            throw new NotImplementedException();
        }
    }
}
