/*
 * These tests run the dash emulator end to end over the stubbed J2534 cable. Each test writes a
 * temporary bus file of hex frames, installs it through J2534_DRIVERS, then creates and starts the
 * emulator. It then watches the ".sent" file, the log text or property-change events. WaitFor
 * polling takes the place of fixed delays, except where a test must show that nothing is sent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Xunit;

// Each test points the process-wide J2534_DRIVERS at a bus file of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solrotro.DashEmulator.Tests
{
    public class FalconDashEmulatorTests
    {
        /// <summary>
        /// The 0x207 frame from which the decoding test expects KRpm 3.75 and Vkph 100.
        /// </summary>
        private const string Rpm3750Speed100 = "00 00 02 07 3A 98 00 32 00 00 00 00";

        private static string Bus(params string[] frames)
        {
            // A fresh GUID name per call keeps each test's bus file and its ".sent" file apart
            // from the others in the shared temp folder.
            string path = Path.Combine(Path.GetTempPath(), "bus-" + Guid.NewGuid().ToString("N"));
            File.WriteAllLines(path, frames);
            return path;
        }

        // Starts the emulator as MainWindow does, with the given drivers installed.
        private static FalconDashEmulator Start(params string[] drivers)
        {
            // Paths are joined with the same separator the stub's GetAPIinfo splits on, so each
            // argument becomes one installed driver in order.
            Environment.SetEnvironmentVariable("J2534_DRIVERS", string.Join(Path.PathSeparator.ToString(), drivers));
            FalconDashEmulator emulator = FalconDashEmulator.Create();
            emulator.Start();
            return emulator;
        }

        private static string[] Sent(string bus)
        {
            // Before the emulator has sent anything the ".sent" file does not exist yet, so this
            // gives an empty array rather than throwing.
            return File.Exists(bus + ".sent") ? File.ReadAllLines(bus + ".sent") : new string[0];
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 50 ms and fails the test once 20 seconds pass with the condition
                // still false.
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Looks the property up on the emulator's runtime type, so a command property that exists
        /// only on that type is still found.
        /// </summary>
        private static void Press(FalconDashEmulator emulator, string button)
        {
            ((ICommand)emulator.GetType().GetProperty(button + "Command").GetValue(emulator)).Execute(null);
        }

        [Fact]
        public void ConnectsToTheFirstWorkingDriver()
        {
            string bus = Bus(Rpm3750Speed100);
            // The ".missing" path does not exist, so the stub's GetAPI throws for it, and the
            // emulator must go on to the second driver.
            FalconDashEmulator emulator = Start(bus + ".missing", bus);

            // LogTextBox can be null before anything is logged, so it is read as empty until then.
            WaitFor(() => (emulator.LogTextBox ?? "").Contains("Connected to cable: " + bus + "\n"));
            Assert.StartsWith("MainLoop Started\n", emulator.LogTextBox);
        }

        [Fact]
        public void DecodesFramesIntoTheGauges()
        {
            string bus = Bus(
                Rpm3750Speed100,
                "00 00 01 23 11 11 11 11 11 11 11 11",
                "00 00 02 07 11 11 11 11",
                "00 00 01 5F 00 00 00 00 00 00 E9 C4",
                "00 00 02 07 11 11 00 19 00 00 00 00");
            FalconDashEmulator emulator = Start(bus);
            var changes = new List<string>();
            int framesSentBeforeLastDecoded = -1;
            emulator.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "KRpm" || e.PropertyName == "Vkph")
                    changes.Add(FormattableString.Invariant($"{e.PropertyName} {(e.PropertyName == "KRpm" ? emulator.KRpm : emulator.Vkph)}"));
                if (e.PropertyName == "Vkph" && emulator.Vkph == 50)
                    framesSentBeforeLastDecoded = Sent(bus).Length;
            };

            WaitFor(() => changes.Contains("Vkph 50"));
            // Equal on the whole list means the 0x123 frame and the 8-byte 0x207 frame must raise
            // no KRpm or Vkph change.
            Assert.Equal(new[] { "KRpm 3.75", "Vkph 100", "KRpm 5", "Vkph 50" }, changes);
            // Frames already waiting are all decoded before the first half-second button press.
            Assert.Equal(0, framesSentBeforeLastDecoded);
        }

        [Fact]
        public void SendsTheCodeOfEachPressedButton()
        {
            string bus = Bus(Rpm3750Speed100);
            FalconDashEmulator emulator = Start(bus);
            Func<string, bool> sent = code => Sent(bus).Contains("00 00 03 10 00 00 00 00 00 00 " + code);

            // Code 00 00 is sent before any button is pressed. The first CruiseEnable press then
            // gives 00 01 and the second gives 00 02.
            WaitFor(() => sent("00 00"));
            Press(emulator, "CruiseEnable");
            WaitFor(() => sent("00 01"));
            Press(emulator, "CruiseEnable");
            WaitFor(() => sent("00 02"));
            foreach (string button in new[] { "TapUp", "TapDown", "Resume", "Cancel" })
                Press(emulator, button);

            // All checks only that each code appears, in any order, since the four presses go in
            // back to back.
            WaitFor(() => new[] { "00 80", "01 00", "00 20", "00 10" }.All(sent));
            foreach (string command in new[] { "Cruise Enable", "TapUp", "TapDown", "Resume", "Cancel" })
                Assert.Contains("Command: " + command + "\n", emulator.LogTextBox);
        }

        [Fact]
        public void SendsGearLeverFramesOnlyOnceAFrameIsReceived()
        {
            string bus = Bus("00 00 01 23 00 00 00 00 00 00 00 00");
            Start(bus);

            // For 2.5 seconds the lone 0x123 line must lead to no frame being sent at all.
            Thread.Sleep(2500);
            Assert.Empty(Sent(bus));
            // The stub's reader goes on from the end of the file, so a line appended now is picked
            // up by the next GetMessages.
            File.AppendAllLines(bus, new[] { Rpm3750Speed100 });
            WaitFor(() => Sent(bus).Contains("00 00 03 E9 00 00 10 00 00 00 00 00"));
        }
    }
}
