namespace SerialPortSender.Utility
{
    using System.Globalization;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Helpers shared by the service and its entry point
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// Sets the culture of the current thread to en-US, so that dates and numbers read the same on every machine
        /// </summary>
        public static void SetApplicationCulture()
        {
            CultureInfo culture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>
        /// Version of the program, as handed to the licence check
        /// </summary>
        public static string GetVersionNumber()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
