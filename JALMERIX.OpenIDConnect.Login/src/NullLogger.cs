namespace JALMERIX.OpenIDConnect.Login
{
    /// <summary>
    ///     Default Logger used when no logger is supplied
    /// </summary>
    public class NullLogger : ILogger
    {
        public void Log(string message)
        {
        }

        public void Log(Func<string> message)
        {
        }

        public void LogException(string message, Exception ex)
        {
        }
    }
}
