/*
 * Two levels of client file checking: Quick and Full.
 */
namespace QuaroFen.Core.Update;

public enum CheckMode
{
    Quick,
    Full
}
