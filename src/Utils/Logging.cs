using System;

namespace Tulpep.Zallario.Utils
{
    /// <summary>
    /// Info is written only when verbose, Error always, each with a time stamp. Both go to
    /// standard error when useStandardError is set, so that standard output carries only what
    /// Print writes.
    /// </summary>
    public class Logging
    {
        private bool _verbose;
        private bool _useStandardError;

        public Logging(bool verbose, bool useStandardError = false)
        {
            _verbose = verbose;
            _useStandardError = useStandardError;
        }

        public void Info(string message)
        {
            if (_verbose)
            {
                Write("INFO", message);
            }
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void Print(string message)
        {
            Console.Out.WriteLine(message);
        }

        private void Write(string level, string message)
        {
            var writer = _useStandardError ? Console.Error : Console.Out;
            writer.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " + level + ": " + message);
        }
    }
}
