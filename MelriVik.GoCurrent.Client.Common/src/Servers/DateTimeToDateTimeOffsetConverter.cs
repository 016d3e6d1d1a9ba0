/*
 * AutoMapper value converter that maps a nullable DateTime to a nullable DateTimeOffset, treating
 * DateTime.MinValue as no value.
 */
using System;
using AutoMapper;

namespace MelriVik.GoCurrent.Client.Common.Servers
{
    public class DateTimeToDateTimeOffsetConverter : IValueConverter<DateTime?, DateTimeOffset?>
    {
        public DateTimeOffset? Convert(DateTime? sourceMember, ResolutionContext context)
        {
            if (sourceMember.HasValue && sourceMember != DateTime.MinValue)
            {
                // The offset follows the value's Kind: a UTC value gets a zero offset, while a
                // Local or Unspecified value gets the local time zone's offset.
                return new DateTimeOffset(sourceMember.Value);
            }

            return null;
        }
    }
}
