using System;
using BelmeRen.Host;

// The start: a stand-in phone that runs the app and takes one command a line (see README).
var phone = new Phone();
if (!phone.Start())
{
    return 1;
}
string line;
while ((line = Console.ReadLine()) != null)
{
    if (Console.IsInputRedirected)
    {
        Console.WriteLine($"> {line}");
    }
    if (line.Trim() == "quit")
    {
        break;
    }
    phone.Do(line);
}
return 0;
