/*
 * Names the four outcomes a bus reply can be classed as.
 */
namespace ObleVo.Busrelix;

public enum ReplyKind { Silence, Acknowledge, Data, Collision }
