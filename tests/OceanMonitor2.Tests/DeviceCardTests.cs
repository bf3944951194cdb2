/*
 * Drives one DeviceCard through every badge state, then checks that a seed replaces the recorded
 * history.
 */
namespace OceanMonitor2.Tests;

public class DeviceCardTests
{
    [Fact]
    public void StateBadge_FollowsStatusAndRange_AndHistoryKeepsReadings()
    {
        var card = new DeviceCard { TargetMin = 0, TargetMax = 4, IsOnline = true };
        var changed = new List<string?>();
        card.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        Assert.Equal("NO READING", card.StateBadgeText);
        // -0.5 is below TargetMin 0.
        card.RecordReading(-0.5);
        Assert.Equal("BELOW RANGE", card.StateBadgeText);
        Assert.Contains(nameof(DeviceCard.StateBadgeText), changed);
        card.RecordReading(4.5);
        Assert.Equal("ABOVE RANGE", card.StateBadgeText);
        // 4.0 equals TargetMax 4, so it is not above range.
        card.RecordReading(4.0);
        Assert.Equal("IN RANGE", card.StateBadgeText);
        // Going offline overrides the in-range reading of 4.0.
        card.IsOnline = false;
        Assert.Equal("OFFLINE", card.StateBadgeText);

        // The seed replaces what was recorded; later readings follow it, and a missing one adds nothing.
        card.InitializeHistory([1.0, 2.0]);
        card.RecordReading(3.0);
        card.RecordReading(null);
        // History returns values without their times; the seeded ones are stamped now, so none has
        // aged out.
        Assert.Equal([1.0, 2.0, 3.0], card.History);
    }
}
