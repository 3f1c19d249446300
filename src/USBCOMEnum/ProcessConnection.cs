using System.Management;

namespace USBCOMEnum
{
    /// <summary>
    /// Helper class for ManagementConnection
    /// </summary>
    static class ProcessConnection
    {
        /// <summary>
        /// Create the connection options you will use to connect to the WMI
        /// </summary>
        /// <returns>The Connection Options for this connection.</returns>
        public static ConnectionOptions ProcessConnectionOptions()
        {
            // Impersonate lets the provider act with the caller's identity, and EnablePrivileges
            // turns on the caller's privileges for WMI operations that require them.
            return new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate,
                Authentication = AuthenticationLevel.Default,
                EnablePrivileges = true
            };
        }

        /// <summary>
        /// Setup and open the connection to the WMI
        /// </summary>
        /// <param name="machineName">The name of the machine to connect to, or null for the local machine</param>
        /// <param name="options">The connection options you created in ProcessConnection.ProcessConnectionOptions</param>
        /// <param name="path">the namespace path to connect to on the machine</param>
        /// <returns>The connection that will allow you to access the target machine</returns>
        public static ManagementScope ConnectionScope(string machineName, ConnectionOptions options, string path)
        {
            // machineName is placed straight after the leading backslashes, so path must start
            // with one: "PC1" and @"\root\cimv2" give @"\\PC1\root\cimv2". Connect() runs here, so
            // a failed connection throws before any scope is returned.
            var connectScope = new ManagementScope
            {
                // Path to the WMI on target machine
                Path = new ManagementPath(@"\\" + (machineName ?? ".") + path),

                //setup the connection options
                Options = options
            };

            //Making the actual connection
            connectScope.Connect();

            //return the connection
            return connectScope;
        }
    }
}
