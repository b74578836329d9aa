using System;
using Business.Logic;

namespace Business.Entities
{
    /// <summary>
    /// Where the settings and the sync history are kept, and the JSON conversion they use.
    /// </summary>
    public static class Context
    {
        /// <summary>
        /// The program's own folder unless set otherwise.
        /// </summary>
        public static string ConfigPath = AppDomain.CurrentDomain.BaseDirectory;

        public static IJsonApi JsonApi = new JsonNetApi();

        public static string GetAssemblyVersion()
        {
            return typeof(Context).Assembly.GetName().Version.ToString();
        }
    }
}
