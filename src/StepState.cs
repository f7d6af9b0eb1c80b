namespace RenbeVel
{
    /// <summary>
    /// Progress of one probe calibration step, shown in the wizard's step list.
    /// </summary>
    public enum StepState
    {
        ToDo,
        Current,
        Done,
        Failed
    }
}
