using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace Bravibex.IO.Adapter
{
    #region WIFI Class
    /// <summary>
    /// Wraps one Native Wifi client handle and the interface list taken when it was built. Methods
    /// take an interface index into that list, and -1 means every interface where supported.
    /// </summary>
    public class WIFI
    {
        public class ScanEventArgs : EventArgs
        {
            public string Msg;
            public ScanEventArgs(string msg)
            {
                Msg = msg;
            }
        }
        public delegate void WifiScanEventHandler(ScanEventArgs args);

        public class ConnectEventArgs : EventArgs
        {
            public string Msg;
            public ConnectEventArgs(string msg)
            {
                Msg = msg;
            }
        }
        public delegate void WifiConnectEventHandler(ConnectEventArgs args);

        /// <summary>
        /// One SSID with its signal quality (0 to 100), as reported by GetAccessPoints.
        /// </summary>
        public class AccessPoint
        {
            public byte Signal { get; set; }
            public string SSID { get; set; } = "";

            public AccessPoint()
            {
                SSID = "";
                Signal = 0;
            }
        }

        //Implare from WlanScan function
        private const int DOT11_SSID_MAX_LENGTH = 32;
        private const int WLAN_MAX_PHY_TYPE_NUMBER = 8;
        private const int WLAN_MAX_NAME_LENGTH = 256;
        private const int WLAN_MAX_PROFILE_NAME_LENGTH = 511;
        // The operation completed successfully
        public const int ERROR_SUCCESS = 0;
        // The handle is invalid
        public const int ERROR_INVALID_HANDLE = 6;
        // One of the parameter was invalid
        public const int ERROR_INVALID_PARAMETER = 87;
        // The profile already exist
        public const int ERROR_ALREADY_EXISTS = 183;
        // The specified profile is invalid because it is not well-formed, or the XML content is invalid.
        public const int ERROR_BAD_PROFILE = 1206;
        // The specified profile was not found
        public const int ERROR_NOT_FOUND = 1168;
        // The list of Basic Service Set (BSS) entries does not contain any entries that match the specified set of criteria
        public const int ERROR_NO_MATCH = -1;
        // The caller does not have sufficient permissions to invoke the . For example, the API uses WlanSetProfile with the wlan_set_profile_user_permissions access right to set user group policy in the WLANProfile element, but the caller does not have this right
        public const int ERROR_ACCESS_DENIED = -1;
        // The operation is not supported. The operation is currently not supported on the interface that is identified by the hClientHandle parameter.
        public const int ERROR_NOT_SUPPORTED = -1;
        // There was insufficient memory to process the request.
        public const int ERROR_NOT_ENOUGH_MEMORY = -1;
        // Remote Procedure Call (RPC) call to an external process failed.
        // This can occur if the wireless configuration service is not running.
        // This error can also indicate a lack of other system resources.
        public const int RPC_STATUS = -1;
        //
        // Notification Sources
        //
        private const UInt32 WLAN_NOTIFICATION_SOURCE_NONE = 0x00000000;
        private const UInt32 WLAN_NOTIFICATION_SOURCE_ACM = 0x00000008;
        private const UInt32 WLAN_NOTIFICATION_SOURCE_ALL = 0x00000000;
        private const UInt32 WLAN_NOTIFICATION_SOURCE_HNWK = 0x00000000;
        private const UInt32 WLAN_NOTIFICATION_SOURCE_ONEX = 0x00000000;
        private const UInt32 WLAN_NOTIFICATION_SOURCE_MSM = 0x00000000;
        private const UInt32 WLAN_NOTIFICATION_SOURCE_SECURITY = 0x00000000;
        private const UInt32 WLAN_NOTIFICATION_SOURCE_IHV = 0x00000000;
        //
        // Connection Flags
        //
        private const UInt32 WLAN_CONNECTION_HIDDEN_NETWORK = 0x00000001;
        private const UInt32 WLAN_CONNECTION_ADHOC_JOIN_ONLY = 0x00000002;
        private const UInt32 WLAN_CONNECTION_IGNORE_PRIVACY_BIT = 0x00000004;
        private const UInt32 WLAN_CONNECTION_EAPOL_PASSTHROUGH = 0x00000008;
        // The agent persists the profile. If a profile with the same name already exists, the call fails.
        // If the wlan_connection_parameters structure members wlanConnectionMode and strProfile are not NULL and the dwFlags setting is wlan_connection_persist_discovery_profile, the function connects first and then persists the profile after a successful connection.
        private const UInt32 WLAN_CONNECTION_PERSIST_DISCOVERY_PROFILE = 0x00000010;
        // The agent persists the profile with wlan_profile_connection_mode_auto. If the dwFlags setting is wlan_connection_persist_discovery_profile_connection_mode_auto without wlan_connection_persist_discovery_profile, the function fails.
        // If this flag is not set, the agent persists the profile with wlan_profile_connection_mode_manual by default.
        private const UInt32 WLAN_CONNECTION_PERSIST_DISCOVERY_PROFILE_CONNECTION_MODE_AUTO = 0x00000020;
        // The agent persists the profile and overwrites any existing profile with the same name, if the existing profile is a temporary profile or a discovery profile. If the existing profile is a user profile or a group policy profile, the operation fails.
        // If the existing profile and the new profile have different SSID and connection mode, they are two different networks, so the operation overwrites the profile. If the existing profile and the new profile have the same SSID and different connection mode, they are the same network and have different profiles.
        // If the wlan_connection_parameters structure members wlanConnectionMode and strProfile are not NULL and the dwFlags setting is wlan_connection_persist_discovery_profile_overwrite_existing, the function connects first and then persists the profile after a successful connection.
        private const UInt32 WLAN_CONNECTION_PERSIST_DISCOVERY_PROFILE_OVERWRITE_EXISTING = 0x00000040;
        //
        // WLAN_PROFILE_INFO_LIST Flags
        //
        // The profile is defined for all wireless users on the computer.
        // All-user profiles are specified by storing the profile in a globally accessible area of the computer as specified by the FOLDERID_ProgramData CSIDL value.
        // The caller must have administrative permissions to specify an all-user profile. The default value is an all-user profile.If this flag is not specified, the all-user profile is not checked for a profile that has the specified name.
        private const UInt32 WLAN_PROFILE_ALL_USER = 0x00000000;
        // (WLAN_PROFILE_GROUP_POLICY) The profile is defined by group policy.
        // If this flag is set alone, only profiles defined by group policy are listed, if this flag is set with other flags, then it will return either all-user profile or user profile based on their respective flags along with group policy
        private const UInt32 WLAN_PROFILE_GROUP_POLICY = 0x00000001;
        // (WLAN_PROFILE_USER) The profile is defined for use only by the current wireless user.
        // User profiles are specified by storing the profile in an area of the computer that is restricted to use only by the user as specified by the FOLDERID_LocalAppData CSIDL value.
        // If this flag is not specified, the user profile is not checked for a profile that has the specified name.
        private const UInt32 WLAN_PROFILE_USER = 0x00000002;
        //
        // WLAN_PROFILE_INFO Flags
        //
        // The profile contains sensitive data such as a shared key. To access sensitive data in the profile, the calling program must have read access to the profile.
        // If the profile contains passwords or shared keys and the caller does not have sufficient access permission, the sensitive data is returned as asterisks (ASCII 42) in the strProfileXml parameter.
        // If the caller has sufficient access permission, the sensitive data is returned as clear text in the strProfileXml parameter.
        // The sensitive data is omitted if this flag is set and the caller does not have sufficient access permission.
        private const UInt32 WLAN_PROFILE_GET_PLAINTEXT_KEY = 0x00000004;

        // Wifi client handle
        private IntPtr pClientHandle;
        // WIFI service version
        private UInt32 serviceVersion;

        // Scan and connect operations are asynchronous
        private bool scanFinished;
        private bool connectFinished;

        #region events
        // Notify scan operation status
        public event WifiScanEventHandler ScanEvents;
        // Notify connect operation status
        public event WifiConnectEventHandler ConnectEvents;
        #endregion

        /// <summary>
        /// Filled once by the constructor. All interface-index arguments refer to this array.
        /// </summary>
        public WLAN_INTERFACE_INFO_LIST InterfaceList;
        /// <summary>
        /// Overwritten by each successful GetAvailableNetworkList call.
        /// </summary>
        public WLAN_AVAILABLE_NETWORK_LIST NetworkList;
        public WLAN_PROFILE_INFO_LIST ProfileList;

        /// <summary>
        /// Holds the most recent non-empty result of GetAccessPoints.
        /// </summary>
        public AccessPoint[] AccessPoints;
        #region DLLImport

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern UInt32 WlanOpenHandle(
            [In()] UInt32 dwClientVersion, 
            [In()] IntPtr pReserved, 
            [Out()] out UInt32 pdwNegotiatedVersion, 
            [Out()] out IntPtr phClientHandle);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern UInt32 WlanCloseHandle(
            [In()] IntPtr hClientHandle, 
            [In()] IntPtr pReserved);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern UInt32 WlanEnumInterfaces(
            [In()] IntPtr hClientHandle, 
            [In()] IntPtr pReserved, 
            [Out()] out IntPtr ppInterfaceList);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern Int32 WlanScan(
            [In()] IntPtr hClientHandle, 
            [MarshalAs(UnmanagedType.LPStruct), In()] Guid interfaceGuid, 
            [In()] IntPtr pDot11Ssid, 
            [In()] IntPtr pIeData, 
            [In()] IntPtr pReserved);

        
        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern UInt32 WlanConnect(
            [In()] IntPtr hClientHandle, 
            [MarshalAs(UnmanagedType.LPStruct), In()] Guid interfaceGuid, 
            [In()] IntPtr pConnectionParameters, 
            [In()] IntPtr pReserved);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern UInt32 WlanDisconnect(
            [In()] IntPtr hClientHandle, 
            [MarshalAs(UnmanagedType.LPStruct), In()] Guid interfaceGuid, 
            [In()] IntPtr pReserved);

        [DllImport("wlanapi.dll", SetLastError = true)]
        private static extern int WlanRegisterNotification(
            [In()] IntPtr hClientHandle,
            [In()] UInt32 dwNotifSource,
            [In()] bool bIgnoreDuplicate,
            [In()] WLAN_NOTIFICATION_CALLBACK funcCallback,
            [In()] IntPtr pCallbackContext,
            IntPtr pReserved,
            UInt32 pdwPrevNotifSource);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern Int32 WlanGetAvailableNetworkList(
            [In()] IntPtr hClientHandle, 
            [MarshalAs(UnmanagedType.LPStruct), In()] Guid interfaceGuid, 
            [In()] UInt32 dwFlags, 
            [In()] IntPtr pReserved, 
            [Out()] out IntPtr ppAvailableNetworkList);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern Int32 WlanGetProfileList(
            [In()] IntPtr hClientHandle, 
            [MarshalAs(UnmanagedType.LPStruct), In()] Guid interfaceGuid, 
            [In()] IntPtr pReserved, 
            [Out()] out IntPtr ppProfileList);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern Int32 WlanGetProfile(
            [In()] IntPtr hClientHandle, 
            [MarshalAs(UnmanagedType.LPStruct), In()] Guid interfaceGuid, 
            [MarshalAs(UnmanagedType.LPWStr), In()] string profileName, 
            [In()] IntPtr pReserved, 
            [Out()] out IntPtr pstrProfileXml, 
            [Out()] out UInt32 pdwFlags, 
            [Out()] out UInt32 pdwGrantedAccess);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern Int32 WlanSetProfile(
            [In()] IntPtr hClientHandle, 
            [MarshalAs(UnmanagedType.LPStruct), In()] Guid interfaceGuid, 
            [In()] UInt32 dwFlags, 
            [MarshalAs(UnmanagedType.LPWStr), In()] string profileXml, 
            [MarshalAs(UnmanagedType.LPWStr), In(), Optional()] string allUserProfileSecurity, 
            [In()] bool bOverwrite, 
            [In()] IntPtr pReserved, 
            [Out()] out UInt32 pdwGrantedAccess);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern Int32 WlanDeleteProfile(
            [In()] IntPtr hClientHandle, 
            [MarshalAs(UnmanagedType.LPStruct), In()] Guid interfaceGuid, 
            [MarshalAs(UnmanagedType.LPWStr), In()] string profileName, 
            [In()] IntPtr pReserved);

        [DllImport("wlanapi.dll", CharSet = CharSet.None, SetLastError = true)]
        private static extern void WlanFreeMemory([In()] IntPtr pmemory);
        #endregion

        #region Constructors & Destructors
        /// <summary>
        /// Opens the client handle, then lists the interfaces. If either step fails, the handle
        /// stays zero or InterfaceInfo stays null, and the public methods return early where they
        /// check for this.
        /// </summary>
        public WIFI()
        {
            OpenHandle();
            GetInterfaces();
        }
        /// <summary>
        /// The finalizer releases the native client handle when the instance is collected.
        /// </summary>
        ~WIFI()
        {
            CloseHandle();
        }
        #endregion

        #region Private methods
        private bool GotHandle
        {
            get { return pClientHandle != IntPtr.Zero; }
        }

        private void OpenHandle()
        {
            // Requests client version 2. The status is ignored; on failure the handle stays zero,
            // so GotHandle is false.
            WlanOpenHandle(2, IntPtr.Zero, out serviceVersion, out pClientHandle);
        }
        private void GetInterfaces()
        {
            // Without a handle, InterfaceList keeps its default, with a null InterfaceInfo.
            if (!GotHandle) return;
            IntPtr pList = IntPtr.Zero;
            if (WlanEnumInterfaces(pClientHandle, IntPtr.Zero, out pList) == ERROR_SUCCESS)
            {
                InterfaceList = new WLAN_INTERFACE_INFO_LIST(pList);
                // The interface entries have been copied into managed structs, so the native list
                // can be freed.
                if (pList != IntPtr.Zero) WlanFreeMemory(pList);
            }
        }

        private void CloseHandle()
        {
            // Dont check the return value since it really doenst matter if it succeeds or not (us being out of scope now).
            WlanCloseHandle(pClientHandle, IntPtr.Zero);
        }

        /// <summary>
        /// The returned block comes from AllocHGlobal, and the caller must release it with
        /// Marshal.FreeHGlobal.
        /// </summary>
        private static IntPtr StructToPtr(object obj)
        {
            IntPtr pConnectInfo = Marshal.AllocHGlobal(Marshal.SizeOf(obj));
            Marshal.StructureToPtr(obj, pConnectInfo, false);
            return pConnectInfo;
        }

        /// <summary>
        /// Polls the flag every 200 ms on a pool task. The returned task completes only once the
        /// flag becomes true.
        /// </summary>
        private Task WaitForScanNotification()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            Task.Factory.StartNew(() => {
                while (!scanFinished)
                {
                    Delay(200).Wait();
                }

                tcs.TrySetResult(true);
            });

            return tcs.Task;
        }

        /// <summary>
        /// Same polling scheme as the scan wait, driven by connectFinished.
        /// </summary>
        private Task WaitForConnectNotification()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            Task.Factory.StartNew(() => {
                while (!connectFinished)
                {
                    Delay(200).Wait();
                }

                tcs.TrySetResult(true);
            });

            return tcs.Task;
        }

        /// <summary>
        /// Passing WLAN_NOTIFICATION_SOURCE_NONE with a callback cancels the registration for this
        /// handle. The return status is not checked.
        /// </summary>
        private static void RegisterNotification(IntPtr clientHandle, UInt32 notificationSource, WLAN_NOTIFICATION_CALLBACK callback)
        {
            WlanRegisterNotification(
                clientHandle,
                notificationSource,
                false, 
                callback,
                IntPtr.Zero,
                IntPtr.Zero,
                0);
        }

        /// <summary>
        /// If only one list has entries, that list is returned unchanged. If neither has entries,
        /// the result has a count of 0 and a null Network array.
        /// </summary>
        private static WLAN_AVAILABLE_NETWORK_LIST CombineNetworkList(WLAN_AVAILABLE_NETWORK_LIST firstList, WLAN_AVAILABLE_NETWORK_LIST secondList)
        {
            var result = new WLAN_AVAILABLE_NETWORK_LIST();
            if (firstList.Network != null && secondList.Network == null) return firstList;
            if (firstList.Network == null && secondList.Network != null) return secondList;
            if (firstList.Network != null && secondList.Network != null)
            {
                List<WLAN_AVAILABLE_NETWORK> combinedNetwork = new List<WLAN_AVAILABLE_NETWORK>();

                foreach (var network in firstList.Network)
                {
                    combinedNetwork.Add(network);
                }

                foreach (var network in secondList.Network)
                {
                    // Entries match when both SSID buffers are the same reference (including both
                    // null) or hold equal bytes. The first list's entry wins over any duplicate in
                    // the second.
                    if (!combinedNetwork.Exists(x => x.dot11Ssid.ucSSID == network.dot11Ssid.ucSSID
                        || (x.dot11Ssid.ucSSID != null && network.dot11Ssid.ucSSID != null && x.dot11Ssid.ucSSID.SequenceEqual(network.dot11Ssid.ucSSID))))
                    {
                        combinedNetwork.Add(network);
                    }
                }


                result.dwNumberofItems = combinedNetwork.Count();
                result.Network = combinedNetwork.ToArray();
            }

            return result;
        }


        /// <summary>
        /// Same merge rules as CombineNetworkList, keyed by profile name with an exact,
        /// case-sensitive comparison; the first list's entry wins.
        /// </summary>
        private static WLAN_PROFILE_INFO_LIST CombineProfileList(WLAN_PROFILE_INFO_LIST firstList, WLAN_PROFILE_INFO_LIST secondList)
        {
            var result = new WLAN_PROFILE_INFO_LIST();
            if (firstList.ProfileInfo != null && secondList.ProfileInfo == null) return firstList;
            if (firstList.ProfileInfo == null && secondList.ProfileInfo != null) return secondList;
            if (firstList.ProfileInfo != null && secondList.ProfileInfo != null)
            {
                List<WLAN_PROFILE_INFO> combinedProfile = new List<WLAN_PROFILE_INFO>();

                foreach (var profile in firstList.ProfileInfo)
                {
                    combinedProfile.Add(profile);
                }

                foreach (var profile in secondList.ProfileInfo)
                {
                    if (!combinedProfile.Exists(x => x.strProfileName == profile.strProfileName))
                    {
                        combinedProfile.Add(profile);
                    }
                }


                result.dwNumberofItems = combinedProfile.Count();
                result.ProfileInfo = combinedProfile.ToArray();
            }

            return result;
        }

        /// <summary>
        /// The profile XML is read as a Unicode string and the native buffer is then freed. Failure
        /// or no handle gives "".
        /// </summary>
        private string GetXmlProfile(WLAN_PROFILE_INFO profile, UInt32 interfaceNumber = 0, UInt32 pdwFlags = 0)
        {
            string result = "";
            if (!GotHandle || InterfaceList.InterfaceInfo == null) return result;

            IntPtr pProfileXml = IntPtr.Zero;
            UInt32 pdwGrantedAccess = 0;

            // interfaceNumber indexes InterfaceList directly; an index out of range throws.
            if (WlanGetProfile(pClientHandle, InterfaceList.InterfaceInfo[interfaceNumber].InterfaceGuid,
                profile.strProfileName, IntPtr.Zero, out pProfileXml, out pdwFlags, out pdwGrantedAccess) == ERROR_SUCCESS)
            {
                // PtrToStringAuto reads a Unicode string on Windows, matching the wide XML buffer
                // that is returned.
                result = Marshal.PtrToStringAuto(pProfileXml);
                if (pProfileXml != IntPtr.Zero) WlanFreeMemory(pProfileXml);
            }

            return result;
        }

        private string GetXmlValue(string xmlProfile, string keyString)
        {
            try
            {
                // Lines are split only on CRLF, and the first line that contains the key anywhere
                // wins, so a key that also appears inside another tag's name or value matches that
                // line instead.
                var linesXML = xmlProfile.Split(new[] { "\r\n" }, StringSplitOptions.None).ToList();
                string line = linesXML.Find(x => x.Contains(keyString));

                // A line must be longer than an opening tag, a closing tag and one character. For
                // "protected", the opening "<protected>" is 11 characters (keyString.Length + 2)
                // and the closing tag is 12, so the limit is (9 + 2) * 2 + 1 = 23.
                if (line != null && line.Length > (keyString.Length + 2) * 2 + 1)
                {
                    // Leading indentation is dropped first so that the following offsets count
                    // from the opening '<'.
                    line = line.Remove(0, line.IndexOf("<"));
                    // Strips "<key>"; for example, "<protected>false</protected>" becomes
                    // "false</protected>".
                    line = line.Substring(keyString.Length + 2, line.Length - (keyString.Length + 2));
                    // Strips "</key>" (keyString.Length + 3 characters), leaving "false" in the
                    // example. This assumes the value and both tags are on one line with nothing
                    // after the closing tag.
                    line = line.Substring(0, line.Length - (keyString.Length + 3));
                    return line;
                }
                else
                {
                    return "";
                }
            }
            catch
            {
                return "";
            }
        }

        private bool SetProfile(string profileXml, UInt32 interfaceNumber = 0)
        {
            bool result = false;
            if (!GotHandle) return result;
            UInt32 pdwFlags = 0;

            UInt32 pdwGrantedAccess = 0;
            // Flags are 0 and bOverwrite is false. An existing profile with the same name makes
            // the call fail, and any non-zero status becomes false.
            if (WlanSetProfile(pClientHandle, InterfaceList.InterfaceInfo[interfaceNumber].InterfaceGuid, pdwFlags,
                profileXml, null, false, IntPtr.Zero, out pdwGrantedAccess) == ERROR_SUCCESS)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// A one-shot timer (AutoReset false) completes the task once after the interval; nothing
        /// is ever faulted or cancelled.
        /// </summary>
        private static Task Delay(double milliseconds)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += (object o, ElapsedEventArgs e) => tcs.TrySetResult(true);
            timer.Interval = milliseconds;
            timer.AutoReset = false;
            timer.Start();

            return tcs.Task;
        }
        #endregion

        #region Public methods
        public void Scan(int interfaceNumber=0)
        {
            // With no interfaces known, nothing is registered or scanned.
            if (InterfaceList.InterfaceInfo == null) return;

            // (WLAN_NOTIFICATION_ACM_SCAN_COMPLETE) Notification that a scan operation has completed successfully prior to a network connection attempt.
            // (WLAN_NOTIFICATION_ACM_SCAN_FAIL) Notification that a scan operation has failed prior to a network connection attempt.
            WLAN_NOTIFICATION_CALLBACK pWlanNotification = new WLAN_NOTIFICATION_CALLBACK(
                (IntPtr data, IntPtr context) => {
                    WLAN_NOTIFICATION_DATA wlanData = (WLAN_NOTIFICATION_DATA)Marshal.PtrToStructure(data, typeof(WLAN_NOTIFICATION_DATA));

                    //Only switch on Auto Config Module notifications
                    if (wlanData.NotificationSource != WLAN_NOTIFICATION_SOURCE_ACM) return;

                    switch (wlanData.NotificationCode)
                    {
                        case (int)WLAN_NOTIFICATION_ACM.wlan_notification_acm_scan_complete:
                            // Scan succeeded
                            if (ScanEvents != null) ScanEvents(new ScanEventArgs("Scan succeeded"));
                            // Set on a native callback thread and polled every 200 ms by
                            // WaitForScanNotification.
                            scanFinished = true;
                            break;
                        case (int)WLAN_NOTIFICATION_ACM.wlan_notification_acm_scan_fail:
                            if (ScanEvents != null) ScanEvents(new ScanEventArgs("Scan failed"));
                            scanFinished = true;
                            break;
                    }
                }); // WLAN_NOTIFICATION_CALLBACK

            //Register notification
            scanFinished = false;
            // The same delegate instance is passed again when unregistering below. That keeps it
            // reachable by the garbage collector for as long as native code may call it.
            RegisterNotification(pClientHandle, WLAN_NOTIFICATION_SOURCE_ACM, pWlanNotification);

            // Call scan with 5s timeout
            if (interfaceNumber == -1)
            {
                foreach (WLAN_INTERFACE_INFO wlan_iface in InterfaceList.InterfaceInfo)
                {
                    WlanScan(pClientHandle, wlan_iface.InterfaceGuid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
            }
            else if (InterfaceList.InterfaceInfo.Length > interfaceNumber)
            {
                WlanScan(pClientHandle, InterfaceList.InterfaceInfo[interfaceNumber].InterfaceGuid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
            // The wait ends on a completion or failure notification, or after 5 s. If the index
            // was out of range, no scan runs and the full 5 s elapses.
            Task.WaitAny(WaitForScanNotification(), Delay(5000));
            // Ends the polling task also when the wait timed out.
            scanFinished = true;

            //UnRegister ACM notifications
            RegisterNotification(pClientHandle, WLAN_NOTIFICATION_SOURCE_NONE, pWlanNotification);
        }

        /// <summary>
        /// Parses "netsh wlan show interfaces" output: the first line that contains "SSID" but not
        /// "BSSID" is used. No such line gives "".
        /// </summary>
        public string GetConnectedSSID(int interfaceNumber=0)
        {
            Process p = new Process();
            p.StartInfo.FileName = "netsh.exe";
            p.StartInfo.Arguments = "wlan show interfaces";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            string str = p.StandardOutput.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x => x.Contains("SSID") && !x.Contains("BSSID"));
            p.WaitForExit();
            p.Dispose();
            if (str == null) return string.Empty;

            // Only the text between the first and second colon is returned, so an SSID containing
            // ':' is cut at that colon.
            string[] strParts = str.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);

            // Throws if the SSID line has nothing after its colon, because only one part remains.
            return strParts[1].TrimStart();
        }

        public void GetAvailableNetworkList(int interfaceNumber=0)
        {
            // With no interfaces known, NetworkList keeps its previous value.
            if (InterfaceList.InterfaceInfo == null) return;

            IntPtr networkListPtr = IntPtr.Zero;

            // Available Network List all interfaces
            if (interfaceNumber == -1)
            {
                // Starts empty so that the merge below begins with the first interface's list.
                NetworkList = new WLAN_AVAILABLE_NETWORK_LIST();
                foreach (WLAN_INTERFACE_INFO wlan_iface in InterfaceList.InterfaceInfo)
                {
                    if (WlanGetAvailableNetworkList(pClientHandle, wlan_iface.InterfaceGuid, 0x00000002, IntPtr.Zero, out networkListPtr) == ERROR_SUCCESS)
                    {
                        // The native buffer is freed only after the constructor has copied every
                        // entry into managed structs.
                        NetworkList = CombineNetworkList(NetworkList, new WLAN_AVAILABLE_NETWORK_LIST(networkListPtr));
                        if (networkListPtr != IntPtr.Zero) WlanFreeMemory(networkListPtr);
                    }
                }
            }
            // Available Network List single interface
            else
            {
                // An out-of-range index leaves NetworkList unchanged.
                if (InterfaceList.InterfaceInfo.Length > interfaceNumber)
                {
                    if (WlanGetAvailableNetworkList(pClientHandle, InterfaceList.InterfaceInfo[interfaceNumber].InterfaceGuid, 0x00000002, IntPtr.Zero, out networkListPtr) == ERROR_SUCCESS)
                    {
                        NetworkList = new WLAN_AVAILABLE_NETWORK_LIST(networkListPtr);
                        if (networkListPtr != IntPtr.Zero) WlanFreeMemory(networkListPtr);
                    }
                }
            }
        }

        public List<string> GetAvailableProfileList(int interfaceNumber=0)
        {
            List<string> result = new List<string>();
            if (InterfaceList.InterfaceInfo == null) return result;

            IntPtr listPtr = IntPtr.Zero;

            // Available Network List all interfaces
            if (interfaceNumber == -1)
            {
                // Starts empty for the same reason as the network merge.
                ProfileList = new WLAN_PROFILE_INFO_LIST();
                foreach (WLAN_INTERFACE_INFO wlan_iface in InterfaceList.InterfaceInfo)
                {
                    if (WlanGetProfileList(pClientHandle, wlan_iface.InterfaceGuid, IntPtr.Zero, out listPtr) == ERROR_SUCCESS)
                    {
                        ProfileList = CombineProfileList(ProfileList, new WLAN_PROFILE_INFO_LIST(listPtr));
                        if (listPtr != IntPtr.Zero) WlanFreeMemory(listPtr);
                    }
                }
            }
            else
            {
                if (InterfaceList.InterfaceInfo.Length > interfaceNumber)
                {
                    if (WlanGetProfileList(pClientHandle, InterfaceList.InterfaceInfo[interfaceNumber].InterfaceGuid, IntPtr.Zero, out listPtr) == ERROR_SUCCESS)
                    {
                        ProfileList = new WLAN_PROFILE_INFO_LIST(listPtr);
                        if (listPtr != IntPtr.Zero) WlanFreeMemory(listPtr);
                    }
                }
            }

            // Lists whatever ProfileList holds, so a failed query leaves the names from an earlier
            // call in the result, or none before any query succeeded.
            foreach (WLAN_PROFILE_INFO profile in ProfileList.ProfileInfo ?? new WLAN_PROFILE_INFO[0])
            {
                result.Add(profile.strProfileName);
            }

            return result;
        }

        public string GetXmlProfile(string profile, UInt32 interfaceNumber = 0)
        {

            WLAN_PROFILE_INFO p = new WLAN_PROFILE_INFO();
            p.strProfileName = profile;

            return GetXmlProfile(p, interfaceNumber);
        }

        /// <summary>
        /// Return PW if open security
        /// Return empty if connected profile is invalid or no PW or WPx security
        /// </summary>
        public string GetProfilePW(string profile, UInt32 interfaceNumber = 0)
        {

            WLAN_PROFILE_INFO p = new WLAN_PROFILE_INFO();
            p.strProfileName = profile;
            string xmlPW = GetXmlProfile(p, interfaceNumber, WLAN_PROFILE_GET_PLAINTEXT_KEY);


            //if open key
            if (GetXmlValue(xmlPW, "protected") != "false")
            {//do not show key if WPx (not open key)
                return "";
            }
            return GetXmlValue(xmlPW, "keyMaterial");
        }


        public bool SetXmlProfile(string profile, UInt32 interfaceNumber = 0)
        {
            if (InterfaceList.InterfaceInfo == null) return false;

            // Turns each UTF-8 byte of the name into two hex digits with no separator; "AB"
            // becomes "4142", the bytes of the SSID.
            var profileToHex = BitConverter.ToString(Encoding.UTF8.GetBytes(profile)).Replace("-", "");

            // The name is inserted with XML markup characters escaped. The profile is open,
            // unencrypted and manual-connect, with its SSID equal to the profile name.
            var profileXml =
                @"<?xml version=""1.0""?>
            <WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"">
                <name>" + System.Security.SecurityElement.Escape(profile) + @"</name>
                <SSIDConfig>
                    <SSID>
                        <hex>" + profileToHex + @"</hex>
                        <name>" + System.Security.SecurityElement.Escape(profile) + @"</name>
                    </SSID>
                </SSIDConfig>
                <connectionType>ESS</connectionType>
                <connectionMode>manual</connectionMode>
                <MSM>
                    <security>
                        <authEncryption>
                            <authentication>open</authentication>
                            <encryption>none</encryption>
                            <useOneX>false</useOneX>
                        </authEncryption>
                    </security>
                </MSM>
                <MacRandomization xmlns=""http://www.microsoft.com/networking/WLAN/profile/v3"">
                    <enableRandomization>false</enableRandomization>
                    <randomizationSeed>2779512999</randomizationSeed>
                </MacRandomization>
            </WLANProfile>
            ";
            // SetProfile does not overwrite, so this returns false if a profile with the same name
            // already exists.
            return SetProfile(profileXml, interfaceNumber);
        }

        public bool DeleteProfile(string profile, UInt32 interfaceNumber = 0)
        {
            if (!GotHandle || InterfaceList.InterfaceInfo == null) return false;
            // The index is not range-checked.
            if (WlanDeleteProfile(pClientHandle, InterfaceList.InterfaceInfo[interfaceNumber].InterfaceGuid, profile, IntPtr.Zero) == ERROR_SUCCESS)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs a blocking scan on interface 0 of up to 5 s, then reads that interface's available
        /// networks.
        /// </summary>
        public AccessPoint[] GetAccessPoints()
        {
            Scan();
            GetAvailableNetworkList();

            if (NetworkList.dwNumberofItems != 0 && NetworkList.Network != null)
            {
                List<AccessPoint> result = new List<AccessPoint>();

                foreach (var network in NetworkList.Network)
                {
                    string ssid;
                    // A length of 32 or more fills the whole buffer, so nothing is cut off.
                    if (network.dot11Ssid.uSSIDLength < DOT11_SSID_MAX_LENGTH)
                    {
                        // ucSSID always has 32 bytes, padded past the real length, so only the
                        // first uSSIDLength bytes are decoded; "Café" has 4 characters in 5 bytes.
                        ssid = Encoding.UTF8.GetString(network.dot11Ssid.ucSSID, 0, network.dot11Ssid.uSSIDLength);
                    }
                    else
                    {
                        ssid = Encoding.UTF8.GetString(network.dot11Ssid.ucSSID);
                    }

                    AccessPoint accessPoint = new AccessPoint()
                    {
                        SSID = ssid,
                        Signal = (byte)network.wlanSignalQuality
                    };

                    // The same SSID can appear more than once, for example once per profile. Only
                    // the first entry and its signal are kept.
                    if (!result.Exists(x => x.SSID == accessPoint.SSID))
                    {
                        result.Add(accessPoint);
                    }
                }

                // Also caches the result in AccessPoints; an empty scan returns a new empty array
                // and leaves the cache unchanged.
                return AccessPoints = result.ToArray();
            }
            return new AccessPoint[] { };
        }

        // Valid inputs:
        // - Use WLAN profile to establish connection to access point
        // - Connect to ad-hoc network
        // - Specify your ideal connection parameters and the WLAN service automatically discovers a network, and connects to it.
        // - This assign what network to roam to, disconnect happens last so we don't lose network connectivity at the wrong time
        public void Connect(string profile, uint interfaceNumber = 0)
        {
            // With no interfaces known, nothing is registered or connected.
            if (InterfaceList.InterfaceInfo == null) return;

            // A profile string whose first character is '<' is taken as profile XML and connected
            // as a temporary profile; any other string is taken as the name of a stored profile.
            bool isTemporary = profile.IndexOf('<') == 0; //Temporary profile

            WLAN_CONNECTION_PARAMETERS wlanConnPara = new WLAN_CONNECTION_PARAMETERS();
            // The name is copied into unmanaged memory with Marshal.StringToHGlobalUni, which must
            // be released with Marshal.FreeHGlobal.
            wlanConnPara.pstrProfileName = Marshal.StringToHGlobalUni(profile);
            wlanConnPara.pdot11Ssid = IntPtr.Zero;
            wlanConnPara.pDesiredBssidList = IntPtr.Zero;
            wlanConnPara.dot11BssType = DOT11_BSS_TYPE.dot11_BSS_type_any;
            // Sets the hidden-network connection flag, so the connection can be attempted even
            // when the SSID is not broadcast.
            wlanConnPara.dwflags = WLAN_CONNECTION_HIDDEN_NETWORK;

            // Set the ConnectionMode field
            if (isTemporary)
                wlanConnPara.wlanConnectionMode = WLAN_CONNECTION_MODE.wlan_connection_mode_temporary_profile;
            else
                wlanConnPara.wlanConnectionMode = WLAN_CONNECTION_MODE.wlan_connection_mode_profile;

            WLAN_NOTIFICATION_CALLBACK pWlanNotification = new WLAN_NOTIFICATION_CALLBACK(
                (IntPtr data, IntPtr context) =>
                {
                    WLAN_NOTIFICATION_DATA wlanData = (WLAN_NOTIFICATION_DATA)Marshal.PtrToStructure(data, typeof(WLAN_NOTIFICATION_DATA));

                    //Only switch on Auto Config Module notifications
                    if (wlanData.NotificationSource != WLAN_NOTIFICATION_SOURCE_ACM)
                        return;

                    switch (wlanData.NotificationCode)
                    {
                        //Client connection started (blue)
                        case (int)WLAN_NOTIFICATION_ACM.wlan_notification_acm_connection_start:
                            if (ConnectEvents != null)
                                ConnectEvents(new ConnectEventArgs("Start connection"));
                            break;
                        //Client connection xompleted successfully (green)
                        case (int)WLAN_NOTIFICATION_ACM.wlan_notification_acm_connection_complete:
                            if (ConnectEvents != null)
                                ConnectEvents(new ConnectEventArgs("Connection completed"));
                            // Both success and failure end the wait; only the event message tells
                            // them apart.
                            connectFinished = true;
                            break;
                        //Client connection failed for some reason (yellow)
                        case (int)WLAN_NOTIFICATION_ACM.wlan_notification_acm_connection_attempt_fail:
                            if (ConnectEvents != null)
                                ConnectEvents(new ConnectEventArgs("Connection failed"));
                            connectFinished = true;
                            break;
                    }
                }); // WLAN_NOTIFICATION_CALLBACK

            //Register notification
            connectFinished = false;
            // connectFinished is cleared before registering so that a completion notification from
            // this attempt cannot be lost or mixed up with a stale value.
            RegisterNotification(pClientHandle, WLAN_NOTIFICATION_SOURCE_ACM, pWlanNotification);

            // With an out-of-range index, nothing is connected and no wait takes place.
            if (InterfaceList.InterfaceInfo.Length > interfaceNumber)
            {
                // StructToPtr allocates the unmanaged copy of the parameters; the caller owns it.
                IntPtr pConnectionParameters = StructToPtr(wlanConnPara);
                WlanConnect(pClientHandle, InterfaceList.InterfaceInfo[interfaceNumber].InterfaceGuid, pConnectionParameters, IntPtr.Zero);
                // WaitAny returns on the first of notification or timeout, and which one finished
                // is not checked, so Connect returns after at most about 4 s whatever the outcome.
                Task.WaitAny(WaitForConnectNotification(), Delay(4000)); //Timeout of 4s
                Marshal.FreeHGlobal(pConnectionParameters);
                // Ends the polling task also when the wait timed out.
                connectFinished = true;
            }

            //UnRegister ACM notifications
            RegisterNotification(pClientHandle, WLAN_NOTIFICATION_SOURCE_NONE, pWlanNotification);
            Marshal.FreeHGlobal(wlanConnPara.pstrProfileName);
        }

        public void Disonnect(uint interfaceNumber = 0)
        {
            // With no interfaces known, nothing is disconnected.
            if (InterfaceList.InterfaceInfo == null) return;
            // The index is not range-checked; the status is ignored.
            WlanDisconnect(pClientHandle, InterfaceList.InterfaceInfo[interfaceNumber].InterfaceGuid, IntPtr.Zero);
        }
        #endregion


        //Wireless LAN API stuff

        #region Enumerations

        public enum DOT11_AUTH_ALGORITHM : uint
        {
            DOT11_AUTH_ALGO_80211_OPEN = 1,
            DOT11_AUTH_ALGO_80211_SHARED_KEY = 2,
            DOT11_AUTH_ALGO_WPA = 3,
            DOT11_AUTH_ALGO_WPA_PSK = 4,
            DOT11_AUTH_ALGO_WPA_NONE = 5,
            DOT11_AUTH_ALGO_RSNA = 6,
            DOT11_AUTH_ALGO_RSNA_PSK = 7,
            DOT11_AUTH_ALGO_IHV_START = 0x80000000,
            DOT11_AUTH_ALGO_IHV_END = 0xffffffff
        }
        public enum DOT11_BSS_TYPE : uint
        {
            dot11_BSS_type_infrastructure = 1,	//Infrastructure BSS network
            dot11_BSS_type_independent = 2,		//Independent BSS (IBSS) network
            dot11_BSS_type_any = 3              //Either infrastructure or independent BSS network
        }
        public enum DOT11_CIPHER_ALGORITHM : uint
        {
            DOT11_CIPHER_ALGO_NONE = 0x00,
            DOT11_CIPHER_ALGO_WEP40 = 0x01,
            DOT11_CIPHER_ALGO_TKIP = 0x02,
            DOT11_CIPHER_ALGO_CCMP = 0x04,
            DOT11_CIPHER_ALGO_WEP104 = 0x05,
            DOT11_CIPHER_ALGO_WPA_USE_GROUP = 0x100,
            DOT11_CIPHER_ALGO_RSN_USE_GROUP = 0x100,
            DOT11_CIPHER_ALGO_WEP = 0x101,
            DOT11_CIPHER_ALGO_IHV_START = 0x80000000,
            DOT11_CIPHER_ALGO_IHV_END = 0xffffffff
        }
        public enum DOT11_PHY_TYPE : uint
        {
            dot11_phy_type_unknown = 0,
            dot11_phy_type_any = dot11_phy_type_unknown,
            dot11_phy_type_fhss = 1,
            dot11_phy_type_dsss = 2,
            dot11_phy_type_irbaseband = 3,
            dot11_phy_type_ofdm = 4,
            dot11_phy_type_hrdsss = 5,
            dot11_phy_type_erp = 6,
            dot11_phy_type_ht = 7,
            dot11_phy_type_vht = 8,
            // At the time of writing (2021-11-20) newest version is dot11_phy_type_vht = 8
            dot11_phy_type_IHV_start = 0x80000000,
            dot11_phy_type_IHV_end = 0xffffffff
        }
        public enum WLAN_NOTIFICATION_ACM : uint
        {
            wlan_notification_acm_start = 0,
            wlan_notification_acm_autoconf_enabled,
            wlan_notification_acm_autoconf_disabled,
            wlan_notification_acm_background_scan_enabled,
            wlan_notification_acm_background_scan_disabled,
            wlan_notification_acm_bss_type_change,
            wlan_notification_acm_power_setting_change,
            wlan_notification_acm_scan_complete,
            wlan_notification_acm_scan_fail,
            wlan_notification_acm_connection_start,
            wlan_notification_acm_connection_complete,
            wlan_notification_acm_connection_attempt_fail,
            wlan_notification_acm_filter_list_change,
            wlan_notification_acm_interface_arrival,
            wlan_notification_acm_interface_removal,
            wlan_notification_acm_profile_change,
            wlan_notification_acm_profile_name_change,
            wlan_notification_acm_profiles_exhausted,
            wlan_notification_acm_network_not_available,
            wlan_notification_acm_network_available,
            wlan_notification_acm_disconnecting,
            wlan_notification_acm_disconnected,
            wlan_notification_acm_adhoc_network_state_change,
            wlan_notification_acm_profile_unblocked,
            wlan_notification_acm_screen_power_change,
            wlan_notification_acm_profile_blocked,
            wlan_notification_acm_scan_list_refresh,
            wlan_notification_acm_end
        }
        public enum WLAN_INTERFACE_STATE : int
        {
            wlan_interface_state_not_ready = 0,
            // This state indicates that the interface is connected to a network.
            wlan_interface_state_connected = 1,
            // This state indicates that the interface is the Independent Basic Service Set (IBSS) creator in an IBSS network.
            // The interface remains in this state as long as the IBSS network remains in existence.
            wlan_interface_state_ad_hoc_network_formed = 2,
            // This state indicates that the interface is in the process of disconnecting.
            wlan_interface_state_disconnecting = 3,
            // This state indicates that the interface is not connected to a network.
            wlan_interface_state_disconnected = 4,
            // This state indicates that the interface started the process of connecting to a network.
            wlan_interface_state_associating = 5,
            // This state indicates that the interface has completed the association process and is determining
            // what security method to use for the connection.
            wlan_interface_state_discovering = 6,
            //This state indicates that the interface started the process of authenticating.
            wlan_interface_state_authenticating = 7
        }

        public enum WLAN_CONNECTION_MODE : uint
        {
            //(wlan_connection_mode_profile) A connection is made using a profile.
            //The profile may be a temporary profile or a persistent profile.
            //A persistent profile has all the information about the connection defined within it.
            wlan_connection_mode_profile = 0,
            //(wlan_connection_mode_temporary_profile) A temporary profile is used for the connection.
            //The calling program has cached the temporary profile and passes down the profile to WLAN AutoConfig for connection.
            wlan_connection_mode_temporary_profile,
            //(wlan_connection_mode_discovery_secure) A secure WLAN connection is automatically made using a security profile in the WLANProfile element.
            //WLAN AutoConfig automatically discovers possible candidates to join and connect to based on the cached discovery profile.
            wlan_connection_mode_discovery_secure,
            //(wlan_connection_mode_discovery_unsecure) An unsecure WLAN connection is automatically made using an unsecured profile in the WLANProfile element.
            //WLAN AutoConfig automatically discovers possible candidates to join and connect to based on the cached discovery profile.
            wlan_connection_mode_discovery_unsecure,
            //(wlan_connection_mode_auto) A connection is made using any type of profile, as indicated with the wlanConnectionMode parameter.
            //The exact type of profile used depends on the structure that is pointed to by the pConnectionParameters for the call.
            wlan_connection_mode_auto,
            //(wlan_connection_mode_invalid) Indicates the end of the enumeration and the maximum value for this enumeration type.
            wlan_connection_mode_invalid
        }
        #endregion

        #region Delegates / Callbacks
        /// <summary>
        /// Called on a native thread. The delegate must stay reachable while it is registered.
        /// </summary>
        private delegate void WLAN_NOTIFICATION_CALLBACK(IntPtr data, IntPtr context);
        #endregion

        #region Marshal structs
        struct DOT11_BSSID_LIST
        {
            public NDIS_OBJECT_HEADER Header;
            public uint uNumOfEntries;
            public uint uTotalNumOfEntries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] DOT11_MAC_ADDRESS;
        }
        private struct NDIS_OBJECT_HEADER
        {
            public byte Type;
            public byte Revision;
            public ushort Size;
        }

        // DOT11_SSID
        // Notes: structure representing a SSID
        //        32 bytes is the max length of a SSID
        // Size in unmanaged code: 36 bytes (sizeof)
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DOT11_SSID
        {
            [MarshalAs(UnmanagedType.U4)]
            public int uSSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOT11_SSID_MAX_LENGTH)]
            public byte[] ucSSID;

            /// <summary>
            /// Reads the length from offset 0 into a 32-byte buffer. The last byte of the buffer
            /// stays zero because only 31 bytes are copied.
            /// </summary>
            public DOT11_SSID(IntPtr pList)
            {
                uSSIDLength = Marshal.ReadInt32(pList, 0);
                ucSSID = new byte[DOT11_SSID_MAX_LENGTH];
                Marshal.Copy(pList + 8, ucSSID, 0, 31);
            }
        }

        // WLAN_INTERFACE_INFO_LIST
        // Notes: Wireless LAN Interface List, simply contains a header and interface information structures
        //        There will be dwNumberOfItems WLAN_INTERFACE_INFO structures in the InterfaceInfo field
        public struct WLAN_INTERFACE_INFO_LIST
        {
            public int dwNumberofItems;
            public int dwIndex;
            public WLAN_INTERFACE_INFO[] InterfaceInfo;
            public WLAN_INTERFACE_INFO_LIST(IntPtr pList)
            {
                dwNumberofItems = Marshal.ReadInt32(pList, 0);
                dwIndex = Marshal.ReadInt32(pList, 4);
                InterfaceInfo = new WLAN_INTERFACE_INFO[dwNumberofItems];
                for (int i = 0; i < dwNumberofItems; i++)
                {
                    int wlanInterfaceInfoSize = Marshal.SizeOf(typeof(WLAN_INTERFACE_INFO));
                    // The native list starts with two 4-byte counters (dwNumberOfItems, dwIndex),
                    // so entry i sits at 8 + i * size; with a 532-byte entry, entry 2 starts at 8
                    // + 1064 = 1072.
                    IntPtr pWsData = new IntPtr(pList.ToInt64() + ((i * wlanInterfaceInfoSize) + 8));
                    InterfaceInfo[i] = (WLAN_INTERFACE_INFO)Marshal.PtrToStructure(pWsData, typeof(WLAN_INTERFACE_INFO));
                }
            }
        }

        // WLAN_AVAILABLE_NETWORK_LIST
        // Notes: List of available networks also contains a header and network informations,
        public struct WLAN_AVAILABLE_NETWORK_LIST
        {
            public int dwNumberofItems;
            public int dwIndex;
            public WLAN_AVAILABLE_NETWORK[] Network;
            public WLAN_AVAILABLE_NETWORK_LIST(IntPtr pList)
            {
                dwNumberofItems = Marshal.ReadInt32(pList, 0);
                dwIndex = Marshal.ReadInt32(pList, 4);
                Network = new WLAN_AVAILABLE_NETWORK[dwNumberofItems];
                for (int i = 0; i < dwNumberofItems; i++)
                {
                    int entrySize = Marshal.SizeOf(typeof(WLAN_AVAILABLE_NETWORK));
                    // Entries follow the same 8-byte header as the interface list; the managed
                    // stride is taken from Marshal.SizeOf of the struct, so the entries only line
                    // up while this struct's marshalled layout matches the native one.
                    IntPtr pWlanData = new IntPtr(pList.ToInt64() + ((i * entrySize) + 8));
                    Network[i] = (WLAN_AVAILABLE_NETWORK)Marshal.PtrToStructure(pWlanData, typeof(WLAN_AVAILABLE_NETWORK));
                }
            }
        }

        // WLAN_PROFILE_INFO_LIST
        // Notes: List of profiles also contains a header and profile informations,
        public struct WLAN_PROFILE_INFO_LIST
        {
            public int dwNumberofItems;
            public int dwIndex;
            public WLAN_PROFILE_INFO[] ProfileInfo;
            public WLAN_PROFILE_INFO_LIST(IntPtr pList)
            {
                dwNumberofItems = Marshal.ReadInt32(pList, 0);
                dwIndex = Marshal.ReadInt32(pList, 4);
                ProfileInfo = new WLAN_PROFILE_INFO[dwNumberofItems];
                for (int i = 0; i < dwNumberofItems; i++)
                {
                    int entrySize = Marshal.SizeOf(typeof(WLAN_PROFILE_INFO));
                    // Same 8-byte header offset; each entry holds a 256-character Unicode name
                    // plus a 4-byte flag field.
                    IntPtr pWlanData = new IntPtr(pList.ToInt64() + ((i * entrySize) + 8));
                    ProfileInfo[i] = (WLAN_PROFILE_INFO)Marshal.PtrToStructure(pWlanData, typeof(WLAN_PROFILE_INFO));
                }
            }
        }


        // WLAN_AVAILABLE_NETWORK
        // Notes: This structure contains information about an available wireless LAN.
        // Size in unmanaged code: 512bytes, managed: 496bytes
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_AVAILABLE_NETWORK
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WLAN_MAX_PROFILE_NAME_LENGTH)]
            public byte[] strProfileName;
            public DOT11_SSID dot11Ssid;   // station SSID
            [MarshalAs(UnmanagedType.U4)]
            public DOT11_BSS_TYPE dot11BssType;     // BSS network type (BSS, IBSC, ANY)
            [MarshalAs(UnmanagedType.U4)]
            public int uNumberOfBssids; // number of BSSIDs in this network
            [MarshalAs(UnmanagedType.Bool)]
            public bool bNetworkConnectable;	// whether the network is connectable
            [MarshalAs(UnmanagedType.U4)]
            public int wlanNotConnectableReason;    // why the network is not connectable, only valid if bNetworkConnectable is false
            [MarshalAs(UnmanagedType.U4)]
            public uint uNumberOfPhyTypes;  // Number of PHYs
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = WLAN_MAX_PHY_TYPE_NUMBER)]
            public DOT11_PHY_TYPE[] dot11PhyTypes;        // 802.11 PHYs itheAP supports
            [MarshalAs(UnmanagedType.Bool)]
            public bool bMorePhyTypes;  // whether more than WLAN_MAX_PHY_TYPE_NUMBER PHYs supported.

            // signal strength
            // when the network is secure, it is the encrypted signal quality
            // otherwise it is the actual signal quality
            [MarshalAs(UnmanagedType.U4)]
            public uint wlanSignalQuality;  // 0-100

            // security flag, true means this network is using security
            [MarshalAs(UnmanagedType.Bool)]
            public bool bSEcurityEnabled;

            // default authentication algorithm used to join this network, defined in DOT11_AUTH_ALGORITHM
            [MarshalAs(UnmanagedType.U4)]
            public DOT11_AUTH_ALGORITHM dot11DefaultAuthAlgorithm;
            // default cipher algorithm used to join this network, defined in DOT11_CIPHER_ALGORITHM
            [MarshalAs(UnmanagedType.U4)]
            public DOT11_CIPHER_ALGORITHM dot11DefaultCipherAlgorithm;

            // flag defined in WLAN_AVAILABLE_NETWORK_FLAGS
            [MarshalAs(UnmanagedType.U4)]
            public int dwflags;
            // Reserved for future use.
            [MarshalAs(UnmanagedType.U4)]
            public int dwReserved;
        }

        // WLAN_INTERFACE_INFO
        // Notes: Provide information related to wireless LAN interface
        // Size in unmanaged code: 532 bytes, managed: 528
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_INTERFACE_INFO     // 532 unmanaged, 528 managed
        {
            /// <summary>
            /// Field order and sizes must match the native struct, because the list constructor
            /// steps through entries by Marshal.SizeOf.
            /// </summary>
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
            public string strInterfaceDescription;
            [MarshalAs(UnmanagedType.U4)]
            public WLAN_INTERFACE_STATE isState;
        }

        // WLAN_CONNECTION_PARAMETERS
        // Notes: Specifies the parameters used when using the WlanConnect function - WLAN_PROFILE_INFO WLAN_PROFILE_INFO_LIST
        // Size in unmanaged code: 20 bytes (sizeof)
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WLAN_CONNECTION_PARAMETERS
        {
            // The connection mode
            [MarshalAs(UnmanagedType.U4)]
            public WLAN_CONNECTION_MODE wlanConnectionMode;
            // Profile name, only valid if the connection mode is wlan_connection_mode_profile, type is string
            public IntPtr pstrProfileName;
            // If not NULL, this is used to specify SSID, type is DOT11_SSID
            public IntPtr pdot11Ssid;
            // Desired BSS, type is DOT11_BSSID_LIST
            public IntPtr pDesiredBssidList;
            // BSS type, defined in DOT11_BSS_TYPE
            [MarshalAs(UnmanagedType.U4)]
            public DOT11_BSS_TYPE dot11BssType;
            // flag of the connection, defines in WLAN_CONNECTION_FLAGS
            [MarshalAs(UnmanagedType.U4)]
            public uint dwflags;
        }

        // WLAN_PROFILE_INFO
        // Notes: This structure contains a wireless LAN profile's name and flags.
        // Size in unmanaged code:  516 (sizeof)
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WLAN_PROFILE_INFO       // 516 unmanaged, 512 managed
        {
            /// <summary>
            /// A fixed 256-character Unicode buffer; longer names are cut off when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = WLAN_MAX_NAME_LENGTH)]
            public string strProfileName; // 512 Bytes long [MAX_PATH]
            [MarshalAs(UnmanagedType.U4)]
            public int dwflags;
        }

        // WLAN_NOTIFICATION_DATA
        // Notes: Contains data structure passed by WLAN notifications.
        // Size in unamanged code/ managed: 32 bytes / 24 bytes (sizeof)
        private struct WLAN_NOTIFICATION_DATA //sizeof = 32
        {
            // Indicates where the notification came from, defined in WLAN_NOTIFICATION_SOURCE
            [MarshalAs(UnmanagedType.U4)]
            public uint NotificationSource;	//DWORD
            // Indicates what notification is coming
            [MarshalAs(UnmanagedType.U4)]
            public uint NotificationCode; //DWORD
            // Indicates which interface the notification is for
            [MarshalAs(UnmanagedType.Struct)]
            public Guid InterfaceGuid;	// GUID (will be 16 bytes)
            // Indicates the size of the data field
            [MarshalAs(UnmanagedType.U4)]
            public uint dwDataSize;	// DWORD 
            // Indicates the start of the data field, usually the WLAN_CONNECTION_NOTIFICATION_DATA structure will be defined here
            [MarshalAs(UnmanagedType.SysInt)]
            public IntPtr pData; //(8)
        }
        #endregion
    }
    #endregion
}
