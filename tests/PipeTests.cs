/*
 * Compiles a small native library with gcc when the class loads. It then feeds hand-built records
 * to Pipe's private receive callback through reflection and records which events fire. Other tests
 * check that a fresh Pipe refuses every send and that UnInit reaches the native release once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace UpgradeUI.Tests
{
    /// <summary>
    /// Drives Pipe through the callback that Pipe.Init hands to the native library, with each
    /// message built from the 260 bytes that the library delivers.
    /// </summary>
    public class PipeTests
    {
        /// <summary>
        /// A 4-byte type followed by a 256-byte body, so the body starts at byte 4.
        /// </summary>
        private const int MESSAGE_SIZE = 260;
        private const int BODY_OFFSET = 4;

        /// <summary>
        /// Stands in for the pipe library's ReleasePipe: each release counts up the int that the
        /// pipe handle points at. Mono looks for Pipe.DLL_PATH beside Pipe's assembly first, so it
        /// is built there under that name.
        /// </summary>
        private const string RELEASE_COUNTER_SOURCE =
            "void ReleasePipe(int *pipeHandle, void *rcvProcess, int terminalRole) { ++*pipeHandle; }\n";

        /// <summary>
        /// Mono looks the library up once, when the first Pipe is finalized, so it is built before
        /// any test makes a Pipe.
        /// </summary>
        static PipeTests()
        {
            string folder = Path.GetDirectoryName(typeof(Pipe).Assembly.Location);
            // gcc reads the C source from standard input ("-x c -") and needs to be on the PATH.
            // If it cannot start, the static constructor throws and every test in the class fails.
            Process gcc = Process.Start(new ProcessStartInfo("gcc", "-shared -fPIC -x c - -o releaseCounter.so") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true });
            gcc.StandardInput.Write(RELEASE_COUNTER_SOURCE);
            gcc.StandardInput.Close();
            // The exit code is not checked. A failed compile only shows up when File.Copy finds no
            // output file.
            gcc.WaitForExit();
            // Overwrite is on, so a rerun replaces the copy left by an earlier run.
            File.Copy(Path.Combine(folder, "releaseCounter.so"), Path.Combine(folder, Pipe.DLL_PATH), true);
        }

        private static int Deliver(Pipe pipe, uint type, string body)
        {
            // The new array is zeroed, so a shorter body stays null-terminated. A body over 256
            // ASCII bytes makes CopyTo throw.
            byte[] wire = new byte[MESSAGE_SIZE];
            BitConverter.GetBytes(type).CopyTo(wire, 0);
            Encoding.ASCII.GetBytes(body).CopyTo(wire, BODY_OFFSET);

            // Pinning keeps the array's address fixed while PtrToStructure reads the struct from
            // it.
            GCHandle pinned = GCHandle.Alloc(wire, GCHandleType.Pinned);
            try
            {
                Pipe.Communication_Message message = Marshal.PtrToStructure<Pipe.Communication_Message>(pinned.AddrOfPinnedObject());
                MethodInfo callback = typeof(Pipe).GetMethod("OnRecvBiosUpdateMessage", BindingFlags.Instance | BindingFlags.NonPublic);
                // Binds the private instance method to this pipe as a WndCallback, the same
                // delegate type Init passes to the library. Its return value comes back to the
                // caller.
                Pipe.WndCallback wndCallback = (Pipe.WndCallback)Delegate.CreateDelegate(typeof(Pipe.WndCallback), pipe, callback);
                return wndCallback(message);
            }
            finally
            {
                pinned.Free();
            }
        }

        [Theory]
        [InlineData("1.20+1.35", true)]
        [InlineData("1.35+1.20", false)]
        [InlineData("1.35+1.35", false)]
        [InlineData("1.35", false)]
        [InlineData("2+1.35", false)]
        [InlineData("1.2a+1.35", false)]
        public void UpdateMessageRaisesTheVersionCheck(string body, bool expected)
        {
            Pipe pipe = new Pipe();
            List<bool> results = new List<bool>();
            pipe.OnRecvBiosUpdateEvent += isValid => results.Add(isValid);

            // A body of "<old>+<new>" raises the event once. It carries true only in the first
            // case, where the new version is higher than the old.
            Assert.Equal(0, Deliver(pipe, (uint)Pipe.SERVICE_MESSAGE_TYPE.SERVICE_BIOS_UPDATE, body));

            Assert.Equal(new[] { expected }, results);
        }

        [Fact]
        public void EachServiceMessageReachesOnlyItsOwnEvent()
        {
            Pipe pipe = new Pipe();
            List<string> raised = new List<string>();
            pipe.OnRecvPrivaryNoticeEvent += () => raised.Add("privacy");
            pipe.OnRecvBiosUpdateEvent += isValid => raised.Add("update");
            pipe.OnRecvBiosDlPercentEvent += percent => raised.Add("percent " + percent);
            pipe.OnRecvBiosDlFailEvent += () => raised.Add("fail");
            pipe.OnRecvBiosUpdateOverEvent += () => raised.Add("over");

            Deliver(pipe, (uint)Pipe.SERVICE_MESSAGE_TYPE.SERVICE_PRIVACY_NOTICE, "");
            Deliver(pipe, (uint)Pipe.SERVICE_MESSAGE_TYPE.SERVICE_BIOS_DL_PERCENT, "42");
            Deliver(pipe, (uint)Pipe.SERVICE_MESSAGE_TYPE.SERVICE_BIOS_DL_FAILED, "");
            Deliver(pipe, (uint)Pipe.SERVICE_MESSAGE_TYPE.SERVICE_BIOS_UPDATE_OVER, "");
            // SERVICE_MAX_MESSAGE with a valid update body raises nothing, so dispatch follows the
            // type and not the body.
            Deliver(pipe, (uint)Pipe.SERVICE_MESSAGE_TYPE.SERVICE_MAX_MESSAGE, "1.20+1.35");

            Assert.Equal(new[] { "privacy", "percent 42", "fail", "over" }, raised);
        }

        [Fact]
        public void EveryClickIsRefusedBeforeInit()
        {
            Pipe pipe = new Pipe();

            Assert.False(pipe.SendMessage((uint)Pipe.CLIENT_MESSAGE_TYPE.CLIENT_INIT_OK));
            Assert.False(pipe.UpdateNowClicked());
            Assert.False(pipe.UpdateCancleClicked());
            Assert.False(pipe.PrivaryNoticeClicked());
            Assert.False(pipe.SendClientFailedMsg());
            Assert.False(pipe.SendClientInitOkMsg());
        }

        [Fact]
        public void PipeIsReleasedOnlyOnce()
        {
            // The count stays allocated: Pipe's finalizer may still reach it.
            IntPtr releaseCount = Marshal.AllocHGlobal(sizeof(int));
            // Starts at zero so the value read at the end is the number of releases.
            Marshal.WriteInt32(releaseCount, 0);
            Pipe pipe = new Pipe();
            // Points the private handle at the counter, so each native ReleasePipe call increments
            // it.
            typeof(Pipe).GetField("pipeHandle", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(pipe, releaseCount);
            // The compiled ReleasePipe ignores rcvProcess, so this value matters only to Pipe's
            // own code.
            typeof(Pipe).GetField("rcvProcess", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(pipe, new IntPtr(1));

            Assert.True(pipe.UnInit());
            Assert.False(pipe.UnInit());
            // A count of one shows the second UnInit returned false without calling the library
            // again.
            Assert.Equal(1, Marshal.ReadInt32(releaseCount));
        }
    }
}
