/*
 * Pairs a method name with named string parameters; Parameters stays null until assigned.
 */
using System.Collections.Generic;

namespace CysaFen.SyncSide
{
    public class CommandCom
    {
        public string MethodName { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
    }


}
