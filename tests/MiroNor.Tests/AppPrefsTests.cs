/*
 * Checks the app's local preferences: the recents list, favourites, split-tunnel apps and
 * once-a-day notification marks. Each test uses its own keys and values, as AppPrefs is shared
 * static state.
 */
using MiroNor.App.Services;
using Xunit;

namespace MiroNor.Tests;

public class AppPrefsTests
{
    [Fact]
    public void Recents_are_deduped_most_recent_first_and_capped_at_five()
    {
        foreach (var id in new[] { "a", "b", "c", "d", "e", "f", "c", "" }) AppPrefs.PushRecent(id);
        // Trace: a to f fill the list, the repeated "c" moves to the front instead of being added
        // twice, the empty id is ignored, and the cap of five drops "a", the oldest.
        Assert.Equal(new[] { "c", "f", "e", "d", "b" }, AppPrefs.Recents);
    }

    [Fact]
    public void Favourite_toggles_on_and_off()
    {
        AppPrefs.ToggleFavorite("fav-1");
        Assert.True(AppPrefs.IsFavorite("fav-1"));
        AppPrefs.ToggleFavorite("fav-1");
        Assert.False(AppPrefs.IsFavorite("fav-1"));
    }

    [Fact]
    public void Split_apps_drop_blanks_and_case_duplicates()
    {
        AppPrefs.SetSplitApps(new[] { "Telegram.exe", "telegram.EXE", " ", "chrome.exe" });
        // "telegram.EXE" counts as a duplicate of "Telegram.exe" and the blank entry is dropped,
        // leaving two apps.
        Assert.Equal(2, AppPrefs.SplitAppsCount);
        Assert.True(AppPrefs.IsSplitApp("TELEGRAM.exe"));
    }

    [Fact]
    public void Notification_mark_holds_for_today_only_per_key()
    {
        Assert.False(AppPrefs.NotifDoneToday("chest-t"));
        AppPrefs.MarkNotif("chest-t");
        Assert.True(AppPrefs.NotifDoneToday("chest-t"));
        // The mark is per key, so marking "chest-t" leaves "quests-t" unmarked.
        Assert.False(AppPrefs.NotifDoneToday("quests-t"));
    }
}
