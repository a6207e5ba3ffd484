namespace OneDriveForBusiness
{
    /// <summary>
    /// Used for creating the xml based preferences file.
    /// </summary>
    /// <remarks>
    /// Data passed into the xml file outside of the Preferences()
    /// object should be added in the PreferencesManager class.
    /// </remarks>
    public class Preferences
    {
        //******* XML serialized properties *******
        public string UserEmail { get; set; }
        public string UploadFolderId { get; set; }
        public string RootFolderId { get; set; }
        public bool PromptForSettings { get; set; } = true;
        //******* END XML serialized properties *******
    }
}
