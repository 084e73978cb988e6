using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Bravibex.Test;

namespace Bravibex
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            // The template and protocol paths are resolved next to the executable, not in the
            // working directory.
            string folder = Path.GetDirectoryName(Application.ExecutablePath);
            List<TestStep> steps = new List<TestStep>
            {
                new TestStep("Power", "Switch the device on. Does the power LED light?", "", OperatorCheck, true),
                new TestStep("Display", "Does the display show the start screen?", "", OperatorCheck, true),
                new TestStep("Buttons", "Press each button. Does the device beep?", "", OperatorCheck, true)
            };
            Test.Test test = new Test.Test(steps, "Device test", Path.Combine(folder, "Test", "ProtocolTemplate.txt"),
                "Device test protocol", Path.Combine(folder, "Protocol.txt"), "Bravibex");
            Application.Run(new FormTest(test));
        }

        /// <summary>
        /// A step that the operator judges: it runs until the OK or Fail button is pressed or the
        /// step is stopped, which counts as failed.
        /// </summary>
        public static void OperatorCheck(Test.Test test, CancellationToken cancellationToken)
        {
            // Running doubles as "no answer yet". The button handlers set this captured local, and
            // the loop below polls it every 50 ms.
            TestState answer = TestState.Running;
            Test.Test.EventHandler ok = () => answer = TestState.OK;
            Test.Test.EventHandler fail = () => answer = TestState.Fail;
            test.ButtonOkEvent += ok;
            test.ButtonFailEvent += fail;
            test.State = TestState.Running;
            while (answer == TestState.Running && !cancellationToken.IsCancellationRequested)
            {
                Thread.Sleep(50);
            }
            // Unsubscribed before returning, so a later step's button presses cannot write into
            // this finished step's local.
            test.ButtonOkEvent -= ok;
            test.ButtonFailEvent -= fail;
            // Anything but OK, a stop included, is recorded as Fail. The result text still tells
            // "Stopped" apart.
            test.State = answer == TestState.OK ? TestState.OK : TestState.Fail;
            test.SetResult(answer == TestState.Running ? "Stopped" : answer.ToString());
            // A stopped step leaves the window alone: Stop holds the UI thread until it returns.
            if (answer != TestState.Running)
            {
                test.ChangeLabelText(TestLabel.Response, answer.ToString());
                test.ChangeTrafficLight(answer == TestState.OK ? TestTrafficLight.Green : TestTrafficLight.Red);
            }
        }
    }
}
