using Autodesk.Bcg;
using Autodesk.Bcg.Diagnostics;
using Autodesk.Revit.ApplicationServices;
using Unity;
using Unity.Lifetime;

namespace Diagnostics
{
    class JournalLoggerRegistration
    {
        private const string JournalLoggerName = "JournalLogger";
        private static ILog _logger;
        public static ILog Logger
        {
            get { return _logger; }
        }
        /// <summary>
        /// Installs journal loggers only where the service context has none or only a NullLog,
        /// leaving any real logger already registered in place.
        /// </summary>
        internal static void RegisterLoggerInstance(ControlledApplication application)
        {
            ILog logger = ApplicationServices.Context.GetLogger();
            bool addOverride = false;

            // Simple validation
            if (logger == null || logger.GetType() == typeof(NullLog))
            {
                addOverride = true;
            }

            if (addOverride)
            {
                logger = new JournalLogger(JournalLoggerName, application);
                // Register this up-in the container, so it is "registered" with this override.
                ApplicationServices.Context.Container.RegisterInstance<ILog>("BcgDiagnostics", logger, new ContainerControlledLifetimeManager());
                // Debug output is disabled in JournalLogger, so this line is never written to the
                // journal.
                logger.Debug("Journal Logger Registered with Application Services, from within CollaborateDB Addon");
            }

            // Logger exposes whichever logger is in effect, existing or newly registered; only the
            // general logger is kept here, not the storage one.
            _logger = logger;

            // Capture logging for RS I/O
            var rsioLogName = "Autodesk.RevitServer.Storage.S3.S3DataStorage";
            ILog rsioLogger = ApplicationServices.Context.GetLogger(rsioLogName); // Get the instance associated with the Type of the class that does RS I/O
            addOverride = false;

            // Simple validation
            if (rsioLogger == null || rsioLogger.GetType() == typeof(NullLog))
            {
                addOverride = true;
            }

            if (addOverride)
            {
                rsioLogger = new JournalLogger(rsioLogName, application);
                // Register this up-in the container, so it is "registered" with this override.
                ApplicationServices.Context.Container.RegisterInstance<ILog>("BcgNamed", rsioLogger, new ContainerControlledLifetimeManager());
                rsioLogger.Debug("RevitServer Storage Logger Registered with Application Services, from within CollaborateDB Addon");
            }
        }
    }
}
