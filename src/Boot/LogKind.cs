/*
 * Defines five log message kinds, from plain information through warnings to errors.
 */
namespace Dip2Tool.Boot;
public enum LogKind { Info, Data, Ok, Warn, Error }
