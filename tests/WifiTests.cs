using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bravibex.IO.Adapter;
using Xunit;

namespace Bravibex.Tests
{
    /// <summary>
    /// Runs WIFI against the wlanapi.dll stand-in (stubs/wlanapi), with three networks and two
    /// profiles of its own.
    /// </summary>
    public class WifiTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "wlan-" + Guid.NewGuid() + ".txt");
        private readonly WIFI wifi;

        public WifiTests()
        {
            File.WriteAllText(file, "network HomeNet 80\nnetwork Office 55\nnetwork Guest 30\nprofile HomeNet secret123\nprofile Office officekey protected\n");
            Environment.SetEnvironmentVariable("WLANAPI_STUB_FILE", file);
            wifi = new WIFI();
        }

        public void Dispose()
        {
            File.Delete(file);
            File.Delete(file + ".connected");
        }

        [Fact]
        public void ScanListsEachAccessPointOnceWithItsSignal()
        {
            List<string> scans = new List<string>();
            wifi.ScanEvents += e => scans.Add(e.Msg);
            File.AppendAllText(file, "network Café 40\n");
            WIFI.AccessPoint[] points = wifi.GetAccessPoints();
            Assert.Equal(new[] { "HomeNet 80", "Office 55", "Guest 30", "Café 40" }, points.Select(x => x.SSID + " " + x.Signal), StringComparer.Ordinal);
            Assert.Equal(new[] { "Scan succeeded" }, scans);
        }

        [Fact]
        public void AvailableNetworksNameTheirProfiles()
        {
            wifi.GetAvailableNetworkList();
            Assert.Equal(5, wifi.NetworkList.dwNumberofItems);
            Assert.Equal(new[] { 7, 7, 6, 6, 5 }, wifi.NetworkList.Network.Select(x => x.dot11Ssid.uSSIDLength));
            Assert.Equal(new[] { 80u, 80u, 55u, 55u, 30u }, wifi.NetworkList.Network.Select(x => x.wlanSignalQuality));
        }

        [Fact]
        public void ProfilesAreListedWithTheirXmlAndOnlyOpenKeysAreShown()
        {
            Assert.Empty(wifi.GetAvailableProfileList(1));
            Assert.Equal(new[] { "HomeNet", "Office" }, wifi.GetAvailableProfileList());
            string xml = wifi.GetXmlProfile("Office");
            Assert.Contains("<name>Office</name>\r\n", xml);
            Assert.Contains("<protected>true</protected>", xml);
            Assert.Equal("secret123", wifi.GetProfilePW("HomeNet"));
            Assert.Equal("", wifi.GetProfilePW("Office"));
            Assert.Equal("", wifi.GetXmlProfile("Unknown"));
        }

        [Fact]
        public void AnOpenProfileIsAddedOnceAndDeleted()
        {
            Assert.True(wifi.SetXmlProfile("Guest"));
            Assert.False(wifi.SetXmlProfile("Guest"));
            Assert.Equal(new[] { "HomeNet", "Office", "Guest" }, wifi.GetAvailableProfileList());
            Assert.Contains("<authentication>open</authentication>", wifi.GetXmlProfile("Guest"));
            Assert.True(wifi.DeleteProfile("Guest"));
            Assert.False(wifi.DeleteProfile("Guest"));
            Assert.Equal(new[] { "HomeNet", "Office" }, wifi.GetAvailableProfileList());
        }

        [Fact]
        public void ConnectToAProfileAndDisconnect()
        {
            List<string> events = new List<string>();
            wifi.ConnectEvents += e => events.Add(e.Msg);
            wifi.Connect("HomeNet");
            Assert.Equal(new[] { "Start connection", "Connection completed" }, events);
            Assert.Equal("HomeNet", wifi.GetConnectedSSID());
            wifi.Disonnect();
            Assert.Equal("", wifi.GetConnectedSSID());
        }

        [Fact]
        public void ConnectToAnUnknownProfileFails()
        {
            List<string> events = new List<string>();
            wifi.ConnectEvents += e => events.Add(e.Msg);
            wifi.Connect("Guest");
            Assert.Equal("Connection failed", events.Last());
            Assert.Equal("", wifi.GetConnectedSSID());
        }
    }
}
