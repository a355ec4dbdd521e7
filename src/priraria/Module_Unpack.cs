using System;
using System.Collections.Generic;

namespace priraria
{
    public static class Module_Unpack
    {
        public static int runModuleUnpackTask(List<string> files, string fbSN) { throw new NotImplementedException(); }
        public static int runModuleUnpack(List<string> files) { throw new NotImplementedException(); }
    }
}
