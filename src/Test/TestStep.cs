/*
 * Holds one step of a test: its display texts, the function that performs it, whether navigation
 * and counting include it, and its current state and result text.
 */
using System.Threading;

namespace Bravibex.Test
{
    public class TestStep
    {
        /// <summary>
        /// The function receives the owning Test and a token that Stop cancels.
        /// </summary>
        public delegate void TestFunction(Test test, CancellationToken cancellationToken);

        public TestStep(string name, string info, string picturePath, TestFunction test, bool selected, string node=null)
        {
            Name = name;
            Info = info;
            PicturePath = picturePath;
            Test = test;
            Selected = selected;
            // Node falls back to the step name when none is given.
            Node = node == null ? name : node ;
            Result = "";
            // A new step starts as Skip with an empty result, so it shows a red light until a run
            // sets it to OK.
            State = TestState.Skip;
        }

        public  string Name { get; private set; }
        public  string Info { get; private set; }
        public  string PicturePath { get; private set; }

        public  string Node { get; private set; } 

        public TestFunction Test { get; private set; }

        public bool Selected { get; set; }
        public TestState State { get; set; }
        public string Result { get; set; }

    }

  
}
