/*
 * Converts between fixed US-format text and UTC DateTime values, tests whether a name is an IP
 * address, and fills #token# placeholders in an e-mail template. Parsing goes from the machine's
 * local zone to UTC. Formatting goes from UTC to the zone named by GetTimeZone. The Get methods
 * supply the shared patterns and culture.
 */
using System;
using System.Globalization;
using System.Net;

public static class UtilityWeb
{
    public static bool GetisIPUser(string Name)
    {
        bool isIP = false;
        if (!string.IsNullOrEmpty(Name))
        {
            IPAddress ip;
            // Every "pR" is removed before parsing; null or empty gives false.
            isIP = IPAddress.TryParse(Name.Replace("pR", ""), out ip);
        }
        return isIP;
    }

    public static DateTime SetDtTime(String value) {
        // ParseExact uses the same fixed culture as the formatting and yields Kind Unspecified,
        // which ConvertTimeToUtc treats as machine-local time.
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.ParseExact(value, GetDateTimeFormat(), new CultureInfo(GetCurrentCulture())));
    }

    public static DateTime? SetDate(String value) {
        if (value != "")
        {
            DateTime d = DateTime.ParseExact(value, GetDateFormat(), new CultureInfo(GetCurrentCulture()));
            // The parsed date has midnight as its time, so the current time of day is added first.
            DateTime DtUTC = d.Add(DateTime.Now.TimeOfDay);
            return TimeZoneInfo.ConvertTimeToUtc(DtUTC);
        }
        else
        {
            return null;
        }
    }

    public static String FormatDtTime(DateTime Dt)
    {
        // Dt is taken as UTC and uses the 12-hour hh:mm tt pattern, so afternoon prints like 03:05
        // PM.
        return TimeZoneInfo.ConvertTimeFromUtc(Dt, TimeZoneInfo.FindSystemTimeZoneById(GetTimeZone())).ToString(GetDateTimeFormat(), new CultureInfo(GetCurrentCulture()));
    }
    public static String FormatDate(DateTime value)
    {
        return TimeZoneInfo.ConvertTimeFromUtc(value, TimeZoneInfo.FindSystemTimeZoneById(GetTimeZone())).ToString(GetDateFormat(), new CultureInfo(GetCurrentCulture()));
    }

    public static String GetDateTimeFormat() { return "MM/dd/yyyy hh:mm tt"; }
    public static String GetTimeZone() { return "Central Standard Time"; }
    public static String GetDateFormat() { return "MM/dd/yyyy"; }
    public static String GetCurrentCulture(){ return "en-US";  }   
    public static String EmailBodyReplace(String body,String title,String headline, String EmailOpeningSalutationStart,string EmailOpeningSalutationEnd,String TopRight, String MainMessage, String EmailClosingSalutation,String EmailFooterLink1,String EmailFooterLink2, String footer)
    {
        // Replacements run in this order and are case-sensitive, so a value containing a later
        // token such as #footer# is replaced too.
        body = body.Replace("#title#", title);
        body = body.Replace("#headline#", headline);
        body = body.Replace("#EmailOpeningSalutationStart#",EmailOpeningSalutationStart);
        body = body.Replace("#EmailOpeningSalutationEnd#", EmailOpeningSalutationEnd);
        body = body.Replace("#TopRight#", TopRight);
        body = body.Replace("#MainMessage#", MainMessage);
        body = body.Replace("#EmailClosingSalutation#", EmailClosingSalutation);
        body = body.Replace("#EmailFooterLink1#", EmailFooterLink1);
        body = body.Replace("#EmailFooterLink2#", EmailFooterLink2);
        body = body.Replace("#footer#", footer);
        return body;
    }
}
