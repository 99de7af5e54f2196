namespace BRIMEVEL.General
{
    /// <summary>
    /// Receives a message meant for the console.
    /// </summary>
    public delegate void SendToConsole(string Message);

    /// <summary>
    /// Receives the percentage of work done.
    /// </summary>
    public delegate void SendToProgressBar(int Percentage);

    /// <summary>
    /// Receives a message meant for a status label.
    /// </summary>
    public delegate void SendToStatusLabel(string Message);
}
