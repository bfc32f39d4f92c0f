/*
 * Names the status, action and logo icons the controls draw.
 */
using System.Drawing.Drawing2D;

namespace GGMessenger;

public enum Ico { Available, Away, Busy, Invisible, Offline, Add, Remove, Rename, Logo }
