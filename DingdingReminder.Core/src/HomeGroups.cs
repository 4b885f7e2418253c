using System;
using System.Collections.Generic;

namespace DingdingReminder.Core;

/// <summary>The three groups the home page uses.</summary>
public sealed record HomeGroups(
    IReadOnlyList<Reminder> Today,
    IReadOnlyList<Reminder> Upcoming,
    IReadOnlyList<AnniversaryCountdown> Anniversaries);

/// <summary>An anniversary with the days until it and the celebrant's age.</summary>
public sealed record AnniversaryCountdown(Reminder Item, int Days, int Age);

/// <summary>A per-type section on the type-grouped pages.</summary>
public sealed record TypeSection(ReminderType Type, string Label, IReadOnlyList<Reminder> Items);
