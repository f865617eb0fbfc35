/*
 * Feeds the scenario file named first, or standard input, to a host, then quits.
 */
using System;
using System.IO;
using Example;

var host = new Host(Console.Out);
using (var reader = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
    host.Run(reader);
UnityEngine.EngineLoop.Quit();
