/*
 * Checks two client-side helpers without a service: the performance history, which turns
 * cumulative byte counters into per-second rates for each proxy and for all together, and the list
 * of interface languages.
 */
using NetProxy.Client.Classes;
using NetProxy.Client.Forms;
using NetProxy.Library.Payloads;
using NTDLS.Localization;

namespace NetProxy.Tests;

public class ClientTests
{
    [Fact]
    public void PerformanceHistoryGivesRatesPerSecondAndDropsGoneProxies()
    {
        var history = new PerformanceHistory();
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        history.Add([new() { Id = a, BytesWritten = 1000, BytesRead = 100, CurrentConnections = 1 }, new() { Id = b, BytesWritten = 0, CurrentConnections = 2 }], start);
        history.Add([new() { Id = a, BytesWritten = 3000, BytesRead = 50, CurrentConnections = 4 }], start.AddSeconds(2));

        // a's written count goes from 1000 to 3000 over two seconds, 1000 per second; its read
        // count falls from 100 to 50, which gives a receive rate of 0.
        var sample = history.Get(a)[^1];
        Assert.Equal(1000, sample.SendRate);
        Assert.Equal(0, sample.ReceiveRate);
        Assert.Equal(4, sample.Connections);
        Assert.Equal(2, history.Get(PerformanceHistory.All).Count);
        Assert.Equal(0, history.Get(PerformanceHistory.All)[0].SendRate);
        // b is absent from the second sample, so its history is dropped.
        Assert.Empty(history.Get(b));

        // After a ten-minute gap only the new sample of a remains.
        history.Add([new() { Id = a, BytesWritten = 4000 }], start.AddMinutes(10));
        Assert.Single(history.Get(a));
    }

    [Fact]
    public void LanguageListStartsWithAutomaticAndFindsAParentCulture()
    {
        var choices = LanguageChoices.Build(Localizer.Default);
        Assert.Equal(string.Empty, choices[0].Code);
        // "de-AT" falls back to its parent "de"; "auto" and a code with no choice map to the
        // automatic entry at index 0.
        Assert.Equal("de", choices[LanguageChoices.IndexOf(choices, "de-AT")].Code);
        Assert.Equal(0, LanguageChoices.IndexOf(choices, "auto"));
        Assert.Equal(0, LanguageChoices.IndexOf(choices, "sw"));
    }
}
