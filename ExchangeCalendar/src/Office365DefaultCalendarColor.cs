using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>The colour of a calendar that has none of its own.</summary>
public static class Office365DefaultCalendarColor
{
    public static int Get() => ColorHelper.RgbValuesToColor(0, 0, 130);
}
