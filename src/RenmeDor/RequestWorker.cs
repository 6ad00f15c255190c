using System;
using System.Web;

namespace RenmeDor
{
    /// <summary>
    /// Runs a request's action on a worker thread that carries the request's context.
    /// </summary>
    public class RequestWorker
    {
        public RequestWorker(Action action, HttpContext context)
        {
            throw new NotImplementedException();
        }

        public void Start()
        {
            throw new NotImplementedException();
        }

        public bool Join()
        {
            throw new NotImplementedException();
        }

        public void Kill()
        {
            throw new NotImplementedException();
        }
    }
}
