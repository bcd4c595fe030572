/*
 * Drives a folder text box with suggestions. When the typed text ends in a slash or backslash,
 * that path's subdirectories are read into a cache, and other input filters that cache by
 * case-insensitive substring. Changes to Value are pushed to the parent through ValueChanged, and
 * a browse action can replace Value with a picked folder.
 */
namespace qWebUI.Pages;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

public partial class FolderAutocomplete : ComponentBase
{

    [Parameter]
    public string Value
    {
        get => _Value;
        set
        {
            // Only a real change raises ValueChanged, so assigning the same text again does not
            // fire the callback.
            if (_Value != value)
            {
                _Value = value;
                ValueChanged.InvokeAsync(value);
            }
        }
    }
    public string _Value;

    string lastFolderSearched = "";
    string[] curSuggestedFolders;

    [Parameter]
    public string TheLabel { get; set; }

    [Parameter]
    public bool IsRequired { get; set; }

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    private async Task<IEnumerable<string>> SearchFolders(string value, CancellationToken token)
    {
        // Empty input returns the cached list unfiltered, which is null until a folder has been
        // read.
        if (string.IsNullOrEmpty(value))
            return curSuggestedFolders;

        bool findStart = false;

        if (value.EndsWith('/'))
            findStart = true;

        if (value.EndsWith('\\'))
            findStart = true;


        if (findStart && (lastFolderSearched != value))
        {

            try
            {
                string[] tmpArray = Directory.GetDirectories(value, "*", SearchOption.TopDirectoryOnly);
                curSuggestedFolders = new string[tmpArray.Count()];

                for (int i = 0; i < curSuggestedFolders.Count(); i++)
                {
                    curSuggestedFolders[i] = Path.Combine(value, tmpArray[i]);
                }
            }
            catch (Exception)
            {
                lastFolderSearched = "";
                // A failed read, such as a path that does not exist, clears the cache so no
                // suggestions are offered.
                curSuggestedFolders = null;
            }


        }
        if (curSuggestedFolders == null)
        {
            return null;
        }

        if (string.IsNullOrEmpty(value))
            return curSuggestedFolders;
        return curSuggestedFolders.Where(x => x.Contains(value, StringComparison.InvariantCultureIgnoreCase));
    }

    private void OnBrowseForFolder()
    {
        String outFolder = "";
        bool folderFound = OpenFileOrFolder.GetOpenFolder(ref outFolder, Logger);
        if (folderFound)
        {
            Value = outFolder;
        }

    }

    [Inject]
    LoggerMod Logger { get; set; }
}
