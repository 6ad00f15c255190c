using System;
using System.Threading;
using System.Web;

namespace RenmeDor
{
    /// <summary>
    /// Runs a request's work on a thread of its own, with the request's HttpContext, so that the
    /// page can watch the client while it runs.
    /// </summary>
    public class RequestWorker
    {
        private readonly Action _action;
        private readonly HttpContext _context;
        private Thread _thread;

        public RequestWorker(Action action, HttpContext context)
        {
            _action = action;
            _context = context;
        }

        /// <summary>
        /// The exception the work ended with, or null.
        /// </summary>
        public Exception LastException { get; private set; }

        public void Start()
        {
            _thread = new Thread(Run);
            _thread.Start();
        }

        /// <summary>
        /// Waits a short while for the work; true when it has finished.
        /// </summary>
        public bool Join()
        {
            return _thread.Join(100);
        }

        public void Kill()
        {
            _thread.Abort();
        }

        private void Run()
        {
            HttpContext.Current = _context;
            Thread.CurrentPrincipal = _context.User;
            try
            {
                _action();
            }
            catch (Exception e)
            {
                LastException = e;
            }
        }
    }
}
