namespace WeldeRix;

/// <summary>One RTMP message from the stream: its MESSAGE TYPE ID, its timestamp, the stream it was sent
/// on, and its (reassembled) payload.</summary>
internal sealed record RtmpMessage(byte Type, uint Timestamp, uint StreamId, byte[] Payload);
