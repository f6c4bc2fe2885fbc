/*
 * Holds one process-wide boolean flag in a static field, with no logic of its own.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using DeviceId;


using log4net.Appender;
using log4net.Core;

using log4net;
using System.Net.NetworkInformation;

using Microsoft.Win32;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using IOPath = System.IO.Path;
using System.Security.Authentication;
using Sentry;
using FenleNex.LicenseController.Localization;

namespace FenleNex
{
    class CreateActContextParametersSourceNumberBufferBytes
    {
        /// <summary>
        /// Starts false because the runtime zero-initializes static fields; being internal, any
        /// code in this assembly can read or set the single shared value.
        /// </summary>
        internal static bool Flag;
    }
}
