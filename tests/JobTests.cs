/*
 * Runs MyIAPManager against the engine and store stubs, with each test starting from the fresh
 * scene the constructor builds. All console output is captured so tests can count logged lines,
 * and the static singleton and store settings are reset before a manager with its two canvas
 * objects is added. Time moves only through Engine.Step, usually in 0.1-second frames via Run, so
 * store answers and coroutine waits land on known frames. Shows looks for the "(Clone)" objects
 * that the stub's Instantiate creates.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

// One class: xunit runs its tests one at a time, as the engine's static state needs.
public class JobTests
{
    readonly StringWriter log = new();
    readonly MyIAPManager manager;

    public JobTests()
    {
        // This redirects every Console.WriteLine from the engine, the store and Debug into this
        // test's log, which Count reads.
        Console.SetOut(log);
        Engine.NewScene();
        // The field is static and outlives each test, so without clearing it the new manager would
        // count as a later duplicate and destroy itself, as J1 shows.
        MyIAPManager._instance = null;
        // The store settings are static and read from the environment, so they are reset here so
        // that J6 and J7 do not leak into other tests.
        UnityPurchasing.answerDelay = 0;
        UnityPurchasing.fails = false;
        manager = NewManager();
    }

    static MyIAPManager NewManager()
    {
        var added = new GameObject("IAP").AddComponent<MyIAPManager>();
        added.canvasPrefab = new GameObject("Connecting");
        added.tryAgain = new GameObject("TryAgain");
        return added;
    }

    static bool Shows(string canvas) => Engine.scene.Exists(g => g.name == canvas + "(Clone)");

    static void Run(float seconds)
    {
        // With 6.8f the float product can fall just under 68, so rounding keeps the count at 68
        // frames of 0.1 s.
        for (var frame = 0; frame < Math.Round(seconds * 10); frame++)
        {
            Engine.Step(0.1f);
        }
    }

    /// <summary>
    /// Splitting on the text gives one more piece than there are matches. "paid for X" also matches
    /// inside "not paid for X".
    /// </summary>
    int Count(string line) => log.ToString().Split(line).Length - 1;

    [Fact]
    public void J1_FirstManagerIsKeptAndALaterOneDestroysItself()
    {
        var later = NewManager();
        Assert.Same(manager, MyIAPManager._instance);
        Assert.True(manager.keptOnLoad);
        Assert.DoesNotContain(later.gameObject, Engine.scene);
    }

    [Fact]
    public void J2_ClickBeforeConnectingShowsCanvasThenBuysOnce()
    {
        manager.PurchaseButtonClick("cash_5k");
        Assert.True(Shows("Connecting"));
        Assert.False(manager.isInitialized());
        Run(2);
        Assert.True(manager.isInitialized());
        Assert.False(Shows("Connecting"));
        Assert.Equal(1, Count("not paid for cash_5k"));
    }

    [Fact]
    public void J3_ClickWhenConnectedBuysAtOnceWithoutCanvas()
    {
        manager.PurchaseButtonClick("cash_5k");
        Run(1);
        manager.PurchaseButtonClick("helmet__3x");
        Assert.False(Shows("Connecting"));
        // InitiatePurchase queues its answer with RunLater(0), so it only logs on this further
        // frame.
        Engine.Step(0.1f);
        Assert.Equal(1, Count("not paid for helmet__3x"));
    }

    [Fact]
    public void J4_UnpaidGivesNoRewardAndAPaidPurchaseThenSavesIt()
    {
        // Removing the file means the assert below can only see a Save made during this test.
        File.Delete("playerprefs.txt");
        manager.PurchaseButtonClick("cash_5k");
        Run(1);
        Assert.NotEqual("true", PlayerPrefs.GetString("givePurchaseReward"));
        UnityPurchasing.pays = true;
        manager.PurchaseButtonClick("cash_5k");
        Run(1);
        // pays is static and the constructor does not reset it, so it is set back before the
        // assert can fail.
        UnityPurchasing.pays = false;
        Assert.Contains("givePurchaseReward=true", File.ReadAllText("playerprefs.txt"));
    }

    [Fact]
    public void J5_InProgressAndUnknownIdStartNoPurchase()
    {
        manager.PurchaseButtonClick("cash_5k");
        // With a zero delay, this frame connects the store, so cash_5k's purchase is already under
        // way when cash_20k is clicked.
        Engine.Step(0.1f);
        manager.PurchaseButtonClick("cash_20k");
        Assert.Equal(1, Count("Please wait, purchase in progress"));
        Run(1);
        manager.PurchaseButtonClick("no_such_id");
        Run(1);
        Assert.Equal(1, Count("Error: No product has id no_such_id"));
        // Because "paid for" also matches "not paid for", a zero sum means neither id reached the
        // store at all.
        Assert.Equal(0, Count("paid for cash_20k") + Count("paid for no_such_id"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void J6_FailedOrNoAnswerBySevenSecondsShowsTryAgainUntilNine(bool timesOut)
    {
        // When timesOut is true the store answers at 12 s, beyond this test's window; otherwise it
        // fails on the first frame. Either way, Connecting must be gone and TryAgain shown by 7.2
        // s, TryAgain must still be there at 8.8 s, and it must be gone by 9.2 s.
        UnityPurchasing.fails = !timesOut;
        UnityPurchasing.answerDelay = timesOut ? 12 : 0;
        manager.PurchaseButtonClick("cash_5k");
        Run(6.8f);
        Assert.Equal(timesOut, Shows("Connecting"));
        Assert.Equal(timesOut ? 0 : 1, Count("initialization failed: PurchasingUnavailable"));
        Run(0.4f);
        Assert.False(Shows("Connecting"));
        Assert.True(Shows("TryAgain"));
        Run(1.6f);
        Assert.True(Shows("TryAgain"));
        Run(0.4f);
        Assert.False(Shows("TryAgain"));
    }

    [Fact]
    public void J7_EscapeRemovesTheConnectingCanvas()
    {
        UnityPurchasing.answerDelay = 12;
        manager.PurchaseButtonClick("cash_5k");
        // Escape is down for this frame alone, because Step clears the keys at its end.
        Engine.Step(0.1f, KeyCode.Escape);
        Assert.False(Shows("Connecting"));
    }
}
