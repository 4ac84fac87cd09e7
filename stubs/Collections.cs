// Stand-in for Unity.Collections (not served): the plug-in only imports the namespace, which
// needs one type to exist.
namespace Unity.Collections;

public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
