using System;

public class Program
{
    /// <summary>
    /// Starts the sender and keeps it running until Enter is pressed.
    /// </summary>
    static void Main(string[] args)
    {
        SMSSender sender = new SMSSender();
        sender.load();
        Console.ReadLine();
        sender.stop_App();
    }
}
