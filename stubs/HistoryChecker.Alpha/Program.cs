// Stand-in for the History Checker app (HistoryChecker.Alpha.exe), which is outside this project and can't be had.
// Its Version (build with -p:Version=...) is its ProductVersion; when started it appends
// "History Checker <version> started" to started.txt beside it, so a run can see which app it started.
using System;
using System.IO;
using System.Reflection;

string version = Assembly.GetExecutingAssembly()
    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "started.txt"), $"History Checker {version} started{Environment.NewLine}");
