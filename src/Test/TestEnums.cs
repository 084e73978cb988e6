namespace Bravibex.Test
{
    /// <summary>
    /// OperatorCheck also uses Running to mean "no answer yet".
    /// </summary>
    public enum TestState
    {
        None,
        OK,
        Fail,
        Skip,
        Running
    }

    public enum TestButton
    {
        StartStop,
        Forward,
        Back,
        OK,
        Fail
    }

    public enum ControlProperty
    {
        Text,
        EnabelDisable,
        ShowHide
    }

    public enum TestLabel
    {
        Name,
        Info,
        Response,
        StepList
    }

    /// <summary>
    /// Same names as the images of ResourceCollection.TrafficLight.
    /// </summary>
    public enum TestTrafficLight
    {
        Red,
        RedYellow,
        Green
    }
}
