/*
 * Groups items into titled time sections, using SectionOf to compare each item's calendar day in
 * the given zone against now. Items are not sorted, and each section sits where its first item
 * appeared.
 */
using System.Globalization;

namespace Bowerbird.Logic;

public sealed record TimelineSection<T>(string Title, IReadOnlyList<T> Items);

// Time sections for the grouped list, by calendar day in the given zone.

public static class Timeline
{
  // The recency section: rows less than ten minutes old.
  public const string JustNow = "Just now";
  public static readonly TimeSpan JustNowSpan = TimeSpan.FromMinutes(10);

  public const string Today = "Today";
  public const string Yesterday = "Yesterday";
  public const string EarlierThisWeek = "Earlier this week";

  // Fixed names, not CurrentCulture: month headers stay English.
  private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");

  public static IReadOnlyList<TimelineSection<T>> Sections<T>(IEnumerable<T> items, Func<T, DateTimeOffset> time,
      DateTimeOffset now, TimeZoneInfo zone, DayOfWeek firstDayOfWeek)
  {
    var titles = new List<string>();
    var groups = new Dictionary<string, List<T>>();
    foreach (var item in items)
    {
      var title = SectionOf(time(item), now, zone, firstDayOfWeek);
      // A title met again later joins its existing bucket, even when the items in between had
      // other titles.
      if (!groups.TryGetValue(title, out var bucket)) { bucket = []; groups[title] = bucket; titles.Add(title); }
      bucket.Add(item);
    }
    return titles.Select(title => new TimelineSection<T>(title, groups[title])).ToList();
  }

  // Every boundary is a calendar day's midnight in the zone; anything before this week's start
  // gets its month name, with the year when it isn't the current year.
  public static string SectionOf(DateTimeOffset time, DateTimeOffset now, TimeZoneInfo zone, DayOfWeek firstDayOfWeek)
  {
    // Under ten minutes old reads "Just now", ahead of every day comparison. A timestamp in the
    // future gives a negative interval and lands here too.
    if (now - time < JustNowSpan) return JustNow;
    // Days are compared in the zone, so a time close to midnight falls on that zone's calendar
    // day.
    var day = TimeZoneInfo.ConvertTime(time, zone).Date;
    var today = TimeZoneInfo.ConvertTime(now, zone).Date;
    if (day >= today) return Today;
    if (day == today.AddDays(-1)) return Yesterday;
    // Yesterday is checked first. With today a Wednesday and weeks starting Monday, Monday reads
    // Earlier this week and Sunday gets its month name.
    if (day >= StartOfWeek(today, firstDayOfWeek)) return EarlierThisWeek;
    var month = day.ToString("MMMM", English);
    // A month in the current year reads just "March"; in any other year the year number is
    // appended.
    return day.Year == today.Year ? month : $"{month} {day.Year}";
  }

  // A calendar date's week start under the given first day of the week.
  public static DateTime StartOfWeek(DateTime day, DayOfWeek firstDayOfWeek)
  {
    // Adding 7 keeps the difference non-negative: Sunday (0) with a Monday (1) start gives (0 - 1
    // + 7) % 7 = 6, so the week started six days earlier.
    int offset = ((int)day.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
    return day.Date.AddDays(-offset);
  }
}
