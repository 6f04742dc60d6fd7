namespace OBSTrackDesktop;

/// <summary>A play/stop command for the BGM source.</summary>
internal sealed record BgmCommand(bool Start, string Mode, int Volume, int Delay);
