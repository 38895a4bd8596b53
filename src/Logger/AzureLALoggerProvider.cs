/*
 * Hands out Azure Log Analytics loggers that all read one options object, taken from IOptions when
 * the provider is built.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Lib_Shared.Logger
{
    public class AzureLALoggerProvider : ILoggerProvider
    {
        public readonly AzureLALoggerOptions Options;
        public AzureLALoggerProvider(IOptions<AzureLALoggerOptions> options)
        {
            Options = options.Value;
        }
        /// <summary>
        /// Each call returns a new logger with its own queues and timer; categoryName is not used.
        /// </summary>
        public ILogger CreateLogger(string categoryName)
        {
            return new AzureLALogger(this);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
        }
        ~AzureLALoggerProvider()
        {
            Dispose(false);
        }
    }
}
