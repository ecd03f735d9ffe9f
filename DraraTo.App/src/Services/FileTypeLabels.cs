/*
 * Sets the text of twelve scan file-type checkboxes from the localizer, with one fixed key per
 * box.
 */
using Microsoft.UI.Xaml.Controls;

namespace DraraTo.App.Services;

/// <summary>
/// Shared localized labels for the scan's file-type checkboxes.
/// </summary>
public static class FileTypeLabels
{
    /// <summary>
    /// Labels are assigned by parameter position, so passing the boxes in the wrong order mislabels
    /// them with no error. Calling it again with another Localizer overwrites the labels.
    /// </summary>
    public static void Apply(Localizer s, CheckBox photos, CheckBox docs, CheckBox video, CheckBox audio,
        CheckBox email, CheckBox archives, CheckBox database, CheckBox web, CheckBox bookmarks,
        CheckBox unsaved, CheckBox games, CheckBox other)
    {
        photos.Content = s["type.photos"];
        docs.Content = s["type.documents"];
        video.Content = s["type.video"];
        audio.Content = s["type.audio"];
        email.Content = s["type.email"];
        archives.Content = s["type.archives"];
        database.Content = s["type.database"];
        web.Content = s["type.web"];
        bookmarks.Content = s["type.bookmarks"];
        unsaved.Content = s["type.unsaved"];
        games.Content = s["type.games"];
        other.Content = s["type.other"];
    }
}
