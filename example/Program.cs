// The start: plays the engine's loop (about 30 frames a second) and the player. A typed product id clicks its
// buy button, "esc" presses Escape for one frame; end of input ends the program.
using System.Collections.Concurrent;
using System.Diagnostics;
using UnityEngine;

var typed = new BlockingCollection<string>();
new Thread(() =>
{
    var input = new StreamReader(Console.OpenStandardInput());
    for (string line; (line = input.ReadLine()) != null;)
    {
        typed.Add(line.Trim());
    }
    typed.CompleteAdding();
}) { IsBackground = true }.Start();

var manager = new GameObject("IAPManager").AddComponent<MyIAPManager>();
manager.canvasPrefab = new GameObject("ConnectingCanvas");
manager.tryAgain = new GameObject("TryAgainCanvas");

var clock = Stopwatch.StartNew();
var last = 0.0;
while (!typed.IsCompleted)
{
    Thread.Sleep(33);
    var keys = new List<KeyCode>();
    while (typed.TryTake(out var line))
    {
        if (line == "esc")
        {
            keys.Add(KeyCode.Escape);
        }
        else if (line != "")
        {
            manager.PurchaseButtonClick(line);
        }
    }
    var now = clock.Elapsed.TotalSeconds;
    Engine.Step((float)(now - last), keys.ToArray());
    last = now;
}
