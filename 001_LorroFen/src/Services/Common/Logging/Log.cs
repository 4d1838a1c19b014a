using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LorroFen.Services.Common.Logging
{
    /// <summary>
    /// Общая фабрика логов приложения. Фабрику назначает Host.Initialize,
    /// без неё логгеры ничего не пишут.
    /// </summary>
    public static class Log
    {
        private static ILoggerFactory _factory;

        /// <summary>Назначается из <see cref="Host.Initialize"/>.</summary>
        public static void Initialize(ILoggerFactory factory)
        {
            _factory = factory;
        }

        public static void Shutdown()
        {
            _factory = null;
        }

        public static ILogger For<T>()
        {
            // Before Initialize or after Shutdown the returned loggers silently discard
            // everything.
            return _factory?.CreateLogger<T>() ?? NullLogger<T>.Instance;
        }

        public static ILogger For(string category)
        {
            // Category loggers follow the same rule: no factory means a null logger.
            return _factory?.CreateLogger(category) ?? NullLogger.Instance;
        }
    }
}
