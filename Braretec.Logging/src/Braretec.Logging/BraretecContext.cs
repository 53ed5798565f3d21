/*
 * Holds an application name, version and session id fixed at construction. LoggingExtensions reads
 * its public properties by reflection and attaches each one as a log property.
 */
namespace Braretec.Logging
{
    public class BraretecContext
    {
        private readonly string _applicationName;
        private readonly string _applicationVersion;
        private readonly System.Guid _sessionId;

        public BraretecContext(string applicationName, string applicationVersion, System.Guid sessionId)
        {
            _applicationName = applicationName;
            _applicationVersion = applicationVersion;
            _sessionId = sessionId;
        }

        public string ApplicationName
        {
            get { return _applicationName; }
        }

        public string ApplicationVersion
        {
            get { return _applicationVersion; }
        }

        public System.Guid SessionId
        {
            get { return _sessionId; }
        }
    }
}
