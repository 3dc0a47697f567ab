using System;
using System.Net;
using System.Threading;
using Com.Evdanor.Evdanor_transfer.Logging;
using Com.Evdanor.Evdanor_transfer.Utils.Task;

namespace Com.Evdanor.Evdanor_transfer.Network
{
    /// <summary>
    /// This class is basically a simplified webserver !
    /// 
    /// You inputr the function you want to answer with, starts the server and handles all connections !
    /// (You don't have to check exceptions for stream closing etc)
    /// </summary>
    public class HttpSimpleServer
    {
        public delegate void HttpCallable(HttpListenerRequest inputRequest, HttpListenerResponse response);

        private readonly BrainTask _task;
        private readonly HttpCallable _function;
        private readonly HttpListener _listener;

        public HttpSimpleServer(BrainTask task, HttpCallable answer, string listen)
        {
            _function = answer;
            _task = task;

            _listener = new HttpListener();
            _listener.Prefixes.Add(listen);
            // The loop starts on its own task right from the constructor, so the listener starts
            // as soon as the server is built.
            _task.Start(MainLoop, ThreadPriority.Normal);
        }

        private void MainLoop()
        {
            _listener.Start();

            while (!_task.IsStop() && _listener.IsListening)
            {
                try
                {
                    // Blocks until a request arrives. After Stop, this throws; the exception is
                    // logged and the loop ends, as the listener no longer listens.
                    HttpListenerContext ctx = _listener.GetContext();
                    _task.AddBrainTask("handler").Start(() =>
                    {
                        // The content type is set before the handler runs: once it has written
                        // the body, the headers are sent and can no longer change.
                        ctx.Response.ContentType = "application/json";
                        try
                        {
                            _function(ctx.Request, ctx.Response);
                        }
                        finally
                        {
                            ctx.Response.Close();
                        }
                    }, ThreadPriority.Normal);
                }
                catch(Exception e)
                {
                    LoggerManager.Log.Warning(e);
                }
            }
            _listener.Stop();
        }

        public void Stop()
        {
            // Stop ends listening and wakes up a blocked GetContext, so the loop ends.
            _listener.Stop();
            _listener.Abort();
        }
    }
}
