/*
 * Drives a sequence of selectable test steps from UI button clicks, and reports every visible
 * change through events instead of touching controls itself. Init and the Forward and Back buttons
 * move one current-step reference over the selected steps, and Update then raises label, traffic
 * light and picture events for that step. Start runs the current step's function on a background
 * task with a fresh cancellation token, and Stop cancels that token and waits for the task to end.
 * The step function receives this instance, so it can report back through SetResult, the State
 * setter and the public change methods.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Bravibex.Test
{
    public class Test
    {
        /// <summary>
        /// Replaced on each Start, so Stop always cancels the source handed to the latest run.
        /// </summary>
        private CancellationTokenSource _testTokenSource = new CancellationTokenSource();
        /// <summary>
        /// The step shown and run; null before Init or when no step is selected, and State, Update
        /// and Start all branch on that.
        /// </summary>
        private TestStep _currentTestStep = null;
        /// <summary>
        /// Task of the latest run, including its continuation; it stays non-null after completion,
        /// so Stop and the StartStop toggle check IsCompleted rather than null.
        /// </summary>
        private Task _testTask = null;

        /// <summary>
        /// Each event is invoked synchronously inside the call that raises it, and is skipped when
        /// nothing is subscribed.
        /// </summary>
        public event ButtontChangePropertyEventHandler ButtonChangePropertyEvent;
        public event LabelChangePropertyEventHandler LabelChangePropertyEvent;
        public event TrafficLightEventHandler TrafficLightEvent;
        public event PicturePathEventHandler PicturePathEvent;
        public event EventHandler FinishEvent;
        public event EventHandler ButtonOkEvent;
        public event EventHandler ButtonFailEvent;

        public delegate void ButtontChangePropertyEventHandler(TestButton button, ControlProperty property, object obj);
        public delegate void LabelChangePropertyEventHandler(TestLabel label, ControlProperty property, object obj);
        public delegate void TrafficLightEventHandler(TestTrafficLight lightColor);
        public delegate void PicturePathEventHandler(string picturePath);
        public delegate void EventHandler();

        public Test(List<TestStep> steps, string protokolHeadline, string protokolTemplatePath, string protokolHead, string protokolSavePath, string company)
        {
            Steps = steps;
            ProtocolHeadline = protokolHeadline;
            ProtocolTemplatePath = protokolTemplatePath;
            ProtocolHead = protokolHead;
            ProtokolSavePath = protokolSavePath;
            Company = company;
        }

        public List<TestStep> Steps { get; private set; }

        public string ProtocolHeadline { get; private set; }

        public string ProtocolTemplatePath { get; private set; }

        public string ProtocolHead { get; private set; }

        public string ProtokolSavePath { get; private set; }

        public string Company { get; private set; }

        /// <summary>
        /// Reads None when no step is current; the setter writes straight through to the current
        /// step, so a current step must exist.
        /// </summary>
        public TestState State 
        { 
            get 
            { 
                if(_currentTestStep != null)
                    return _currentTestStep.State;
                else
                    return TestState.None;
            }
            set 
            {
                 _currentTestStep.State = value;
            }
            
        }

        /// <summary>
        /// Returns the earliest step in list order with Selected set, or null if none is selected.
        /// </summary>
        private TestStep GetFirstSelectedStep() 
        {
            foreach(TestStep t in Steps)
            {
                if (t.Selected)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Total of selected steps, shown as the denominator in the Name label.
        /// </summary>
        private int SelectedStepsCount() 
        {
            int result = 0;
            foreach (TestStep t in Steps)
            {
                if (t.Selected)
                    result += 1;
            }
            return result;
        }

        /// <summary>
        /// Gives the 1-based position of the current step among selected steps. Example: with A
        /// selected, B not, C selected and C current, cnt is 1 after A, still 1 after B, and 2 is
        /// returned at C. If the current step is not in the list, the loop ends and the total
        /// selected count is returned.
        /// </summary>
        private int GetCurrentStepIndex() 
        {
            int cnt = 0;
            foreach (TestStep t in Steps)
            {
                if (t.Selected)
                    cnt += 1;
                if (t == _currentTestStep)
                    return cnt;
            }
            return cnt;
        }

        private void ChangePicturePath(string picturePath)
        {
           if( PicturePathEvent != null)
           {
                PicturePathEvent(picturePath);
           }
        }

        /// <summary>
        /// Restores navigation and the Start caption once a run has ended; Start's continuation
        /// calls it.
        /// </summary>
        private void EnableButtons() 
        {
            ButtonEnableDisable(TestButton.Forward, true);
            ButtonEnableDisable(TestButton.Back, true);
            ButtonChangeText(TestButton.StartStop, Bravibex.Properties.BasicResource.Str_Start);
        }

        /// <summary>
        /// Advances to the next selected step after the current one. Example: current at index 1,
        /// index 2 unselected and index 3 selected gives index 3. If no selected step follows,
        /// FinishEvent is raised, the current step stays, and Update still repaints it.
        /// </summary>
        private void NextStep()
        {
            if (_currentTestStep == null)
                _currentTestStep = GetFirstSelectedStep();
            else
            {
                var index = Steps.IndexOf(_currentTestStep) + 1;
                while (index < Steps.Count && !Steps[index].Selected)
                    index += 1;
                if (index >= Steps.Count)
                    Finish();
                else
                    _currentTestStep = Steps[index];
            }
            Update();
        }

        /// <summary>
        /// Moves to the nearest earlier selected step; at the first selected step the loop runs out
        /// and the current step is left unchanged.
        /// </summary>
        private void LastStep()
        {
            if (_currentTestStep == null)
                _currentTestStep = GetFirstSelectedStep();
            else 
            {
                var index = Steps.IndexOf(_currentTestStep);
                // The pre-decrement starts the search one place before the current index and stops
                // once index falls below zero.
                while (--index >= 0)
                {
                    if (!Steps[index].Selected)
                        continue;
                    _currentTestStep = Steps[index];
                    break;
                }
            }
            Update();
        }

        private void Finish() 
        {
            if (FinishEvent != null)
                FinishEvent();
        }

        /// <summary>
        /// Republishes the whole view for the current step: green only for OK and red for every
        /// other state, with a Name label such as "2 / 3 Name". With no current step it shows red,
        /// "0 / 0 " and an empty info text, response text and picture.
        /// </summary>
        private void Update() 
        {
            if (_currentTestStep != null)
            {
                if (_currentTestStep.State == TestState.OK)
                    ChangeTrafficLight(TestTrafficLight.Green);
                else
                    ChangeTrafficLight(TestTrafficLight.Red);
                ChangeLabelText(TestLabel.Name, string.Format("{0} / {1} {2}", GetCurrentStepIndex(), SelectedStepsCount(), _currentTestStep.Name));
                ChangeLabelText(TestLabel.Info, _currentTestStep.Info);
                ChangeLabelText(TestLabel.Response, _currentTestStep.Result);
                ChangePicturePath(_currentTestStep.PicturePath);
            }
            else 
            {
                ChangeTrafficLight(TestTrafficLight.Red);
                ChangeLabelText(TestLabel.Name, string.Format("{0} / {1} {2}", 0, 0, ""));
                ChangeLabelText(TestLabel.Info, "");
                ChangeLabelText(TestLabel.Response, "");
                ChangePicturePath("");
            }
            
        }

        private void LabelChangeProperty(TestLabel label, ControlProperty property, object obj)
        {
            if (LabelChangePropertyEvent != null)
                LabelChangePropertyEvent(label, property, obj);
        }

        private void ButtonChangeProperty(TestButton button, ControlProperty property, object obj)
        {
            if (ButtonChangePropertyEvent != null)
                ButtonChangePropertyEvent(button, property, obj);
        }

        /// <summary>
        /// Does nothing while no step is current, so Init or navigation must have set one first.
        /// </summary>
        public void Start() 
        {
          
            if(_currentTestStep != null)
            {
                ButtonChangeText(TestButton.StartStop, Bravibex.Properties.BasicResource.Str_Stop);
                _testTokenSource = new CancellationTokenSource();
                var cancellationToken = _testTokenSource.Token;
                // The token is copied into a local so the running step keeps its own token even
                // after a later Start replaces the source. The continuation restores Forward, Back
                // and the Start text however the step ends, including on a fault or a
                // cancellation. A fault fails the step with its message as the result; no screen
                // update is raised here, since Stop may be holding the UI thread.
                _testTask = Task.Run(()=> { _currentTestStep.Test(this, cancellationToken); }).ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        _currentTestStep.State = TestState.Fail;
                        _currentTestStep.Result = t.Exception.InnerException.Message;
                    }
                    EnableButtons();
                });

                
                // Navigation stays locked while the run is active; the continuation re-enables it.
                ButtonEnableDisable(TestButton.Forward, false);
                ButtonEnableDisable(TestButton.Back, false);
            }

        }

        /// <summary>
        /// Cancellation is cooperative: the step function must observe the token for the wait below
        /// to end. Until then the calling thread is blocked, polling every 200 ms.
        /// </summary>
        public void Stop() 
        {
            if (_testTask != null)
            {
                _testTokenSource.Cancel();
                // EnableButtons runs in the continuation, which is part of _testTask, so the
                // button changes are raised before this loop exits.
                while (!_testTask.IsCompleted) { System.Threading.Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Points at the first selected step and paints it.
        /// </summary>
        public void Init() 
        {
            _currentTestStep = GetFirstSelectedStep();
            Update();
        }

        /// <summary>
        /// Sets only the stored result text; the Response label shows it on the next Update.
        /// </summary>
        public void SetResult(string result ) 
        {
            _currentTestStep.Result = result;
        }
        
        public void ButtonClick(TestButton testButton) 
        {
            switch (testButton) 
            {
                case TestButton.StartStop:
                    // The button acts as a toggle: a step that is Running, or whose function has
                    // not ended yet, is stopped, so a second click never starts a second run.
                    if (State == TestState.Running || (_testTask != null && !_testTask.IsCompleted))
                    {
                        Stop();
                    }
                    else
                    {
                        Start();
                    }
                    break;
                // Navigation clicks are ignored while the current step reports Running.
                case TestButton.Forward:
                    if(State != TestState.Running)
                        NextStep();
                    break;
                case TestButton.Back:
                    if (State != TestState.Running)
                        LastStep();
                    break;
                // OK and Fail only forward the click to their events; any change to the step's
                // State is left to whoever handles them.
                case TestButton.OK:
                    if(ButtonOkEvent != null)
                        ButtonOkEvent();
                    break;
                case TestButton.Fail:
                    if (ButtonFailEvent != null)
                        ButtonFailEvent();
                    break;


            }

        }

        public void ChangeTrafficLight(TestTrafficLight lightColor) 
        {
            if (TrafficLightEvent != null)
                TrafficLightEvent(lightColor);
        }

        /// <summary>
        /// Each public change method wraps its request as a control, a property kind and a value,
        /// so one handler per control type can apply text, visibility or enabled state.
        /// </summary>
        public void ChangeLabelText(TestLabel label, string text)
        {
            LabelChangeProperty(label, ControlProperty.Text, text);
        }

        public void LabelShowHide(TestLabel label, bool show)
        {
            LabelChangeProperty(label, ControlProperty.ShowHide, show);
        }
        public void LabelEnableDisable(TestLabel label, bool enable)
        {
            LabelChangeProperty(label, ControlProperty.EnabelDisable, enable);
        }


        public void ButtonShowHide(TestButton button, bool show)
        {
            ButtonChangeProperty(button, ControlProperty.ShowHide, show);
        }
        public void ButtonEnableDisable(TestButton button, bool enable)
        {
            ButtonChangeProperty(button, ControlProperty.EnabelDisable, enable);
        }
        public void ButtonChangeText(TestButton button, string text )
        {
            ButtonChangeProperty(button, ControlProperty.Text, text);
        }

    }
}
