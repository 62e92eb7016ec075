/*
 * Exercises system-facing helpers against the live machine: file identity and metadata read from a
 * temporary file, process token privileges, the current caller's identity, a character tokenizer,
 * MAC address parsing, a registry-backed base path and the empty origin. Each test builds its own
 * input and checks results only through public members. The Registry collection keeps these tests
 * from running in parallel with other tests of that collection, since one of them creates and
 * deletes a machine-wide registry key.
 */
using System;
using System.IO;
using System.Threading;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Security;
using Microsoft.Win32;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    [Collection("Registry")]
    public class SystemTests
    {
        [Fact]
        public void FileIdentityFollowsTheFile()
        {
            // GetTempFileName creates an empty file, so the path exists before the first write;
            // the finally block removes it even when an assertion fails.
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "one");
                ExtendedFileInfo first = new ExtendedFileInfo(path);
                Assert.True(first.ValidInfo);
                // Two infos built from the unchanged file compare equal, so equality rests on the
                // file's state rather than on object identity.
                Assert.Equal(first, new ExtendedFileInfo(path));

                FileInformation info = FileInformation.From(path);
                // Three bytes, because File.WriteAllText writes "one" as UTF-8 without a byte
                // order mark.
                Assert.Equal(3ul, info.FileSize);
                Assert.Equal(1u, info.NumberOfLinks);
                // LastWrite is expected to match the local-time value that File reports.
                Assert.Equal(File.GetLastWriteTime(path), info.LastWrite);

                // "two" has the same length as "one", so size alone would not tell the two infos
                // apart; the pause keeps the second write's timestamp from coinciding with the
                // first.
                Thread.Sleep(50);
                File.WriteAllText(path, "two");
                Assert.NotEqual(first, new ExtendedFileInfo(path));
            }
            finally
            {
                File.Delete(path);
            }
            // After deletion FileInformation.From throws, while ExtendedFileInfo is still
            // constructed and reports Valid false; two such infos for the same missing path
            // compare equal.
            Assert.Throws<FileNotFoundException>(() => FileInformation.From(path));
            ExtendedFileInfo missing = new ExtendedFileInfo(path);
            Assert.False(missing.Valid);
            Assert.Equal(missing, new ExtendedFileInfo(path));
        }

        [Fact]
        public void PrivilegeIsSwitchedOnAndOff()
        {
            bool enabled;
            // The restore privilege is switched on and then off, and each change is read back
            // through HasPrivilege, so the test leaves the privilege disabled.
            Assert.True(PrivilegeCheck.SetPrivilege(PrivilegeCheck.SE_RESTORE_NAME, true));
            Assert.True(PrivilegeCheck.HasPrivilege(PrivilegeCheck.SE_RESTORE_NAME, out enabled));
            Assert.True(enabled);
            Assert.True(PrivilegeCheck.SetPrivilege(PrivilegeCheck.SE_RESTORE_NAME, false));
            Assert.True(PrivilegeCheck.HasPrivilege(PrivilegeCheck.SE_RESTORE_NAME, out enabled));
            Assert.False(enabled);

            // An unknown privilege name makes both calls return false rather than throw.
            Assert.False(PrivilegeCheck.HasPrivilege("SeNoSuchPrivilege", out enabled));
            Assert.False(PrivilegeCheck.SetPrivilege("SeNoSuchPrivilege", true));
            // IsTokenLimited is expected to be true for every account except one named root.
            Assert.Equal(Environment.UserName != "root", PrivilegeCheck.IsTokenLimited);
        }

        [Fact]
        public void CallerInfoDescribesThisProcess()
        {
            // Current is compared with the Environment and Process values of the running test.
            CallerInfo current = CallerInfo.Current;
            Assert.Equal(Environment.MachineName, current.Workstation);
            // AccountName carries a prefix and a backslash before the user name.
            Assert.EndsWith("\\" + Environment.UserName, current.AccountName);
            Assert.False(string.IsNullOrEmpty(current.UserName));
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, current.Pid);

            // With fixed values the default format reads account(user) from
            // computer.application(pid); Log and Long wrap each field in brackets under short or
            // long labels, and UserName keeps only the account and user part.
            CallerInfo caller = new CallerInfo("PC", "DOM\\u", "User U", "app", 7);
            Assert.Equal("DOM\\u(User U) from PC.app(7)", caller.ToString());
            Assert.Equal("[Acc=DOM\\u][User=User U][Comp=PC][App=app][PID=7]", caller.ToString(CallerInfo.Format.Log));
            Assert.Equal("[AccountName=DOM\\u][UserName=User U][Computer=PC][Application=app][ProcessIdentifier=7]",
                caller.ToString(CallerInfo.Format.Long));
            Assert.Equal("DOM\\u(User U)", caller.ToString(CallerInfo.Format.UserName));
            // Instrument fills every text field with (none) and the process id with -1.
            Assert.Equal("(none)((none)) from (none).(none)(-1)", CallerInfo.Instrument.ToString());
        }

        [Fact]
        public void CharTokenStreamReadsAndSkips()
        {
            // The input is a, two spaces, a newline, a space and b: six characters.
            CharTokenStream stream = new CharTokenStream("a  \n b");
            Assert.Equal('a', stream.Next);
            // Called with "\n", the skip passes the two spaces but stops before the newline. Peek
            // then returns the newline, and the argument-less skip passes it and the following
            // space.
            stream.JumpOverWhite("\n");
            Assert.Equal('\n', stream.Peek);
            stream.JumpOverWhite();
            Assert.Equal('b', stream.Next);
            // Once b is read the stream is at its end, and Next then yields '\0' instead of
            // throwing.
            Assert.True(stream.AtEnd);
            Assert.Equal('\0', stream.Next);
            // Position 7 lies past the six-character input and is rejected. Position 0 is
            // accepted, and Flush then leaves the stream at its end.
            Assert.Throws<ArgumentOutOfRangeException>(() => stream.Position = 7);
            stream.Position = 0;
            stream.Flush();
            Assert.True(stream.AtEnd);
        }

        [Theory]
        [InlineData("00-1A-2B-3C-4D-5E")]
        [InlineData("1A2B3C4D5E")]
        public void MacAddressParsesItsNotations(string text)
        {
            MacAddress mac;
            // The dashed form and ten hex digits without separators parse to the same 48-bit
            // value; the shorter one gains a leading zero byte.
            Assert.True(MacAddress.TryParse(text, out mac));
            Assert.Equal("00-1A-2B-3C-4D-5E", mac.ToString());
            Assert.True(mac == new MacAddress(0x001A2B3C4D5EL));
            Assert.True(mac.Valid);
        }

        [Fact]
        public void MacAddressSpecialAndBadNotations()
        {
            MacAddress mac;
            // Keywords are trimmed and case-insensitive: " ANY " parses as the unassigned address
            // and prints back in lower case, and all parses as the broadcast address.
            Assert.True(MacAddress.TryParse(" ANY ", out mac));
            Assert.True(mac.Unassigned);
            Assert.Equal("any", mac.ToString());
            Assert.True(MacAddress.TryParse("all", out mac));
            Assert.True(mac.Broadcast);
            Assert.Equal("all", new MacAddress("all").ToString());

            bool incomplete;
            // The three-argument overload tells a well-formed but short input (incomplete true)
            // from one with a non-hex character (incomplete false); after the failed parse the
            // result is not Valid.
            Assert.False(MacAddress.TryParse("00-1a-2b", out mac, out incomplete));
            Assert.True(incomplete);
            Assert.False(MacAddress.TryParse("00-1g-2b-3c-4d-5e", out mac, out incomplete));
            Assert.False(incomplete);
            Assert.False(mac.Valid);
            // A three-part colon string passed to the constructor gives an invalid address, as
            // does a number of more than 48 bits: 0x1000000000000 is 2^48.
            Assert.False(new MacAddress("a4:5e:60").Valid);
            Assert.False(new MacAddress(0x1000000000000L).Valid);
            Assert.True(new MacAddress(5) != new MacAddress(6));
            Assert.False(new MacAddress(5).Equals(null));
        }

        [Fact]
        public void GlobalPathComesFromTheRegistry()
        {
            // In a 64-bit process the key goes under Wow6432Node, the registry view that 32-bit
            // applications see.
            string keyName = IntPtr.Size > 4 ? @"SOFTWARE\Wow6432Node\Brimerel Exactive" : @"SOFTWARE\Brimerel Exactive";
            // While the key is absent, GetPath returns an empty string rather than a combined
            // path.
            Assert.Equal("", GlobalPath.GetPath("Methods"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                // The key is closed before reading, and the finally block deletes the whole key
                // tree so later runs start again from the empty-path state.
                key.SetValue("Global Path", "/opt/exactive");
            }
            try
            {
                Assert.Equal(Path.Combine("/opt/exactive", "Methods"), GlobalPath.GetPath("Methods"));
                // A null folder name is combined as ".".
                Assert.Equal(Path.Combine("/opt/exactive", "."), GlobalPath.GetPath(null));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyName);
            }
        }

        [Fact]
        public void NoOriginEqualsOriginsWithoutRegistryId()
        {
            // NoOrigin equals itself but neither a TestOrigin nor an unrelated string.
            Assert.True(NoOrigin.Singleton.Equals(NoOrigin.Singleton));
            Assert.False(NoOrigin.Singleton.Equals(new TestOrigin()));
            Assert.False(NoOrigin.Singleton.Equals("origin"));
        }
    }
}
