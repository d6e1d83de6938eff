namespace Clink.Services;

/// <summary>What the replay buffer is doing, as the tray, the status dot and the footer show it.</summary>
internal enum RecordingState { Idle, Starting, Recording, Paused, WaitingForGame, Error }
