using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Bravibex.Classes;
using Bravibex.Test;
using Xunit;

namespace Bravibex.Tests
{
    /// <summary>
    /// Each test gets a new form, and protocol and picture paths with unique names that Dispose
    /// removes.
    /// </summary>
    public class TestWindowTests : System.IDisposable
    {
        private readonly List<TestStep> steps;
        private readonly Bravibex.Test.Test test;
        private readonly FormTest form;
        private readonly string savePath = Path.Combine(Path.GetTempPath(), "protocol-" + System.Guid.NewGuid() + ".txt");
        private readonly string pictures = Path.Combine(Path.GetTempPath(), "pictures-" + System.Guid.NewGuid());

        public TestWindowTests()
        {
            Directory.CreateDirectory(pictures);
            foreach (string name in new[] { "1.png", "2.png" })
            {
                using (Bitmap picture = new Bitmap(4, 4))
                {
                    picture.Save(Path.Combine(pictures, name), ImageFormat.Png);
                }
            }
            // The text file must not become a frame: the animation has to hold exactly the two
            // PNGs.
            File.WriteAllText(Path.Combine(pictures, "readme.txt"), "no picture");
            // The second step starts unselected, so the counter shows two steps and "1 / 2 Power"
            // first.
            steps = new List<TestStep>
            {
                new TestStep("Power", "LED on?", pictures, Program.OperatorCheck, true),
                new TestStep("Display", "Screen on?", "", Program.OperatorCheck, false),
                new TestStep("Buttons", "Beep?", "", Program.OperatorCheck, true)
            };
            string template = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Test", "ProtocolTemplate.txt");
            test = new Bravibex.Test.Test(steps, "Device test", template, "Protocol head", savePath, "Bravibex");
            form = new FormTest(test);
            form.Show();
            // Tests start only once the form shows the first selected step.
            UI.Pump(() => StepLabel == "1 / 2 Power");
        }

        public void Dispose()
        {
            if (!form.IsDisposed)
            {
                form.Close();
            }
            File.Delete(savePath);
            Directory.Delete(pictures, true);
        }

        private string StepLabel => UI.Get<Label>(form, "labelStep").Text;

        private Button Button(string name) => UI.Get<Button>(form, name);

        /// <summary>
        /// Starts the step at index, answers it, and returns once it ended and Forward is enabled
        /// again.
        /// </summary>
        private void RunStep(int index, string answer)
        {
            UI.Click(form, "buttonStart");
            UI.Pump(() => steps[index].State == TestState.Running);
            UI.Click(form, answer);
            UI.Pump(() => steps[index].State != TestState.Running && Button("buttonForward").Enabled);
        }

        [Fact]
        public void StartRunsTheStepUntilOkAndTheLightTurnsGreen()
        {
            UI.Click(form, "buttonStart");
            UI.Pump(() => steps[0].State == TestState.Running);
            // While a step runs, Forward is off, Back stays off on the first step, and Start turns
            // into Stop.
            UI.Pump(() => !Button("buttonForward").Enabled);
            Assert.False(Button("buttonBack").Enabled);
            Assert.True(Button("buttonStart").Enabled);
            Assert.Equal("Stop", Button("buttonStart").Text);

            UI.Click(form, "buttonOk");
            UI.Pump(() => Button("buttonForward").Enabled);
            Assert.Equal(TestState.OK, steps[0].State);
            Assert.Equal("Start", Button("buttonStart").Text);
            Assert.Same(ResourceCollection.TrafficLight.Green, UI.Get<PictureBox>(form, "trafficLight").Image);
            Assert.Equal("OK", UI.Get<Label>(form, "labelResponse").Text);
        }

        [Fact]
        public void FailEndsTheStepWithARedLight()
        {
            RunStep(0, "buttonFail");
            Assert.Equal(TestState.Fail, steps[0].State);
            Assert.Same(ResourceCollection.TrafficLight.Red, UI.Get<PictureBox>(form, "trafficLight").Image);
        }

        [Fact]
        public void TheRunningStepCanBeStopped()
        {
            UI.Click(form, "buttonStart");
            UI.Pump(() => steps[0].State == TestState.Running && Button("buttonStart").Text == "Stop");
            UI.Click(form, "buttonStart");
            // Stopping a running step records it as Fail.
            UI.Pump(() => steps[0].State == TestState.Fail && Button("buttonStart").Text == "Start" && Button("buttonForward").Enabled);
        }

        [Fact]
        public void TheStepsPicturesAreAnimated()
        {
            Bravibex.Controls.AnimImage animation = UI.Get<Bravibex.Controls.AnimImage>(form, "animImage");
            // Only the two PNGs of the Power folder are frames. The next selected step has no
            // folder, so its list is empty.
            Assert.Equal(2, UI.Get<List<Image>>(animation, "_imageList").Count);
            UI.Click(form, "buttonForward");
            Assert.Empty(UI.Get<List<Image>>(animation, "_imageList"));
        }

        [Fact]
        public void TheAnimationSurvivesAnEarlyStartIndexAndFewerFrames()
        {
            // StartIndex 1 with two frames and three ticks runs past the end. Then one frame
            // leaves the index beyond the list. No tick may throw.
            Bravibex.Controls.AnimImage animation = new Bravibex.Controls.AnimImage { StartIndex = 1 };
            string[] frames = Directory.GetFiles(pictures, "*.png");
            foreach (string frame in frames)
            {
                animation.AddImage(frame);
            }
            MethodInfo tick = typeof(Bravibex.Controls.AnimImage).GetMethod("Timer_Tick", BindingFlags.Instance | BindingFlags.NonPublic);
            animation.StartAnim();
            for (int i = 0; i < 3; i++)
            {
                tick.Invoke(animation, new object[] { null, System.EventArgs.Empty });
            }
            animation.ClearImageList();
            animation.AddImage(frames[0]);
            tick.Invoke(animation, new object[] { null, System.EventArgs.Empty });
            animation.StopAnim();
            animation.Dispose();
        }

        [Fact]
        public void AStepThatThrowsOrIsStartedTwiceEndsAsFailed()
        {
            // A step that throws must end as Fail, with the exception message as its Result.
            TestStep broken = new TestStep("Broken", "", "", (run, cancel) =>
            {
                run.State = TestState.Running;
                throw new System.InvalidOperationException("no answer");
            }, true);
            TestStep slow = new TestStep("Slow", "", "", (run, cancel) =>
            {
                // Ends only when cancelled. The assert below runs without pumping, so the second
                // StartStop must have left it Fail by the time it returns.
                cancel.WaitHandle.WaitOne();
                run.State = TestState.Fail;
            }, true);
            Bravibex.Test.Test other = new Bravibex.Test.Test(new List<TestStep> { broken, slow }, "", "", "", "", "Bravibex");
            other.Init();
            other.ButtonClick(TestButton.StartStop);
            UI.Pump(() => broken.State == TestState.Fail);
            Assert.Equal("no answer", broken.Result);

            // Moves on to the Slow step.
            other.ButtonClick(TestButton.Forward);
            other.ButtonClick(TestButton.StartStop);
            other.ButtonClick(TestButton.StartStop);
            Assert.Equal(TestState.Fail, slow.State);
        }

        [Fact]
        public void ForwardAndBackMoveThroughTheSelectedStepsOnly()
        {
            UI.Click(form, "buttonForward");
            Assert.Equal("2 / 2 Buttons", StepLabel);
            UI.Click(form, "buttonBack");
            Assert.Equal("1 / 2 Power", StepLabel);
            // Back on the first selected step stays there.
            UI.Click(form, "buttonBack");
            Assert.Equal("1 / 2 Power", StepLabel);
        }

        [Fact]
        public void StepSelectorChangesWhichStepsRun()
        {
            // Registered before the click because the selector is modal.
            UI.OnShown<FormStepSelector>(selector =>
            {
                CheckedListBox list = UI.Get<CheckedListBox>(selector, "checkedListSteps");
                // The boxes start from each step's Selected.
                Assert.Equal(new[] { true, false, true }, Enumerable.Range(0, 3).Select(list.GetItemChecked));
                list.SetItemChecked(0, false);
                list.SetItemChecked(1, true);
                UI.Click(selector, "buttonOk");
            });
            UI.Get<MenuStrip>(form, "menuStripSteps").Items[0].PerformClick();
            Assert.Equal(new[] { false, true, true }, steps.Select(x => x.Selected));
            // Display is now the first of two selected steps.
            Assert.Equal("1 / 2 Display", StepLabel);
        }

        [Fact]
        public void StepSelectorCancelKeepsTheSelection()
        {
            UI.OnShown<FormStepSelector>(selector =>
            {
                UI.Get<CheckedListBox>(selector, "checkedListSteps").SetItemChecked(1, true);
                UI.Click(selector, "buttonCancel");
            });
            UI.Get<MenuStrip>(form, "menuStripSteps").Items[0].PerformClick();
            // Cancel discards the checked item and keeps Selected as it was.
            Assert.Equal(new[] { true, false, true }, steps.Select(x => x.Selected));
        }

        [Fact]
        public void PastTheLastStepTheProtocolCountsAndOkSavesIt()
        {
            // Power OK, Display skipped as unselected, Buttons Fail. Any failure gives the red
            // light.
            RunStep(0, "buttonOk");
            UI.Click(form, "buttonForward");
            RunStep(2, "buttonFail");
            List<string> lines = null;
            UI.OnShown<FormProtocol>(protocol =>
            {
                lines = UI.Get<ListBox>(protocol, "listProtocol").Items.Cast<string>().ToList();
                Assert.Same(ResourceCollection.TrafficLight.Red, protocol.trafficLight.Image);
                UI.Click(protocol, "buttonOk");
            });
            UI.Click(form, "buttonForward");
            UI.Pump(() => form.IsDisposed || !form.Visible);
            Assert.Equal("Protocol head", lines[0]);
            // Step numbers are padded to three characters.
            Assert.Equal("Step   1 Power: OK", lines[1]);
            Assert.Equal("Step   2 Display: Skip", lines[2]);
            Assert.Equal("Step   3 Buttons: Fail", lines[3]);
            // Ok and fail count against the 2 selected steps, Skip against all 3.
            Assert.Equal(new[] { "Ok:   1 of   2", "fail:   1 of   2", "Skip:   1 of   3" }, lines.Skip(4));
            string document = File.ReadAllText(savePath);
            Assert.StartsWith("Device test", document);
            Assert.Contains("Step   3 Buttons: Fail", document);
        }

        [Fact]
        public void RetryPreselectsTheStepsThatDidNotPass()
        {
            RunStep(0, "buttonOk");
            UI.Click(form, "buttonForward");
            RunStep(2, "buttonOk");
            UI.OnShown<FormProtocol>(protocol =>
            {
                // Every selected step passed but one was skipped, which gives red and yellow.
                Assert.Same(ResourceCollection.TrafficLight.RedYellow, protocol.trafficLight.Image);
                UI.OnShown<FormStepSelector>(selector =>
                {
                    CheckedListBox list = UI.Get<CheckedListBox>(selector, "checkedListSteps");
                    // Retry preselects only the step that did not pass.
                    Assert.Equal(new[] { false, true, false }, Enumerable.Range(0, 3).Select(list.GetItemChecked));
                    UI.Click(selector, "buttonOk");
                });
                UI.Click(protocol, "buttonRetry");
            });
            UI.Click(form, "buttonForward");
            Assert.True(form.Visible);
            // After a retry the form stays open with the one chosen step.
            Assert.Equal("1 / 1 Display", StepLabel);
            // A retry does not save the protocol.
            Assert.False(File.Exists(savePath));
        }
    }
}
