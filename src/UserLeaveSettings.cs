/*
 * Immutable leave options: half-day permission, optional start date, optional day limit and a
 * comment.
 */
using System;

internal record UserLeaveSettings(bool HalfDayAllowed, DateOnly? StartDate, int? DayLimit, string Comment);
