using System;
using JetBrains.Annotations;
using JetBrains.dotMemory.Common.Util;

[assembly: CLSCompliant(false)]
[assembly: ThrowOnThreadAccessViolationInRdPath]
