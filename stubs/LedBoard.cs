// Stands in for the LED display board: it prints each text it is sent, with the board's address.
using System;

class LedBoard
{
    /// <summary>
    /// The board's line break: the text after it starts on a new line.
    /// </summary>
    public const string NewLine = "\n";

    private readonly string ip;

    public LedBoard(string ip)
    {
        this.ip = ip;
    }

    public void Send(string text)
    {
        Console.WriteLine("LED " + ip + ": " + text.Replace(NewLine, " | "));
    }
}
