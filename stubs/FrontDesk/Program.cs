// Stand-in for the front desk program MyHotelFrontdesk.exe, which this repository does not hold:
// it says that it started, with its file version and arguments, on standard output and in
// started.txt beside itself, and exits.
using System.Diagnostics;

string exe = typeof(Program).Assembly.Location;
string line = "MyHotelFrontdesk " + FileVersionInfo.GetVersionInfo(exe).FileVersion + " started: " + string.Join(" ", args);
Console.WriteLine(line);
File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe)!, "started.txt"), line + Environment.NewLine);
