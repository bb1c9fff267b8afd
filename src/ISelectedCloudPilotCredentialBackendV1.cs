/// <summary>
/// Reads and writes one saved selected-cloud-pilot login; TryRead reports whether one exists.
/// </summary>
internal interface ISelectedCloudPilotCredentialBackendV1
{
    bool TryRead(out SelectedCloudPilotSavedLoginV1 login);
    void Write(SelectedCloudPilotSavedLoginV1 login);
}
