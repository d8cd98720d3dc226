using System.Globalization;

namespace BackupManager.Core.Licensing;

/// <summary>Общие обозначения для надписей о лицензии: склонение единиц, даты.</summary>
public static class LicenseWording
{
    private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Число дней со словом «день», «дня» или «дней».</summary>
    public static string Days(int count) => $"{count} {Plural(count, "день", "дня", "дней")}";

    /// <summary>Сколько дней, с округлением вверх, осталось до <paramref name="until" />; если срок прошёл — ноль.</summary>
    public static int DaysLeft(DateTimeOffset until, DateTimeOffset now) =>
        until <= now ? 0 : (int)Math.Ceiling((until - now).TotalDays);

    /// <summary>Дата в указанном поясе, по умолчанию — в поясе машины.</summary>
    public static string Date(DateTimeOffset utc, TimeZoneInfo? zone = null) =>
        TimeZoneInfo.ConvertTime(utc, zone ?? TimeZoneInfo.Local).ToString("dd.MM.yyyy", Russian);

    public static string KindName(LicenseKind kind) => kind switch
    {
        LicenseKind.Hub => "центр отчётов клиента",
        LicenseKind.Service => "главный центр DralaRex",
        LicenseKind.Machine => "компьютер без центра",
        _ => kind.ToString()
    };

    public static string Seats(int seats) =>
        seats > 0 ? $"{seats} {Plural(seats, "компьютер", "компьютера", "компьютеров")}" : "без предела";

    /// <summary>Форма слова, согласованная с числом: <paramref name="one" />, <paramref name="few" /> или <paramref name="many" />.</summary>
    public static string Plural(int count, string one, string few, string many)
    {
        var n = Math.Abs(count) % 100;
        var tail = n % 10;
        if (n is >= 11 and <= 14) return many;
        if (tail == 1) return one;
        return tail is >= 2 and <= 4 ? few : many;
    }
}
