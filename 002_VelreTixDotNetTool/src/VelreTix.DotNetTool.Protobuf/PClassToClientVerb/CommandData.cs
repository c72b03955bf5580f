/*
 * Describes one command or push for the generated client code; AssemblyParser fills it in, and
 * CommandId stays 0 until AutoCommandId assigns one.
 */
using System;
using System.Collections.Generic;

namespace VelreTix.DotNetTool.Protobuf
{
    public class CommandData: IComparer<CommandData>
    {
        public Type CommandType { get; set; }
        public string CommandName { get; set; }
        public string CommandDescription { get; set; }
        public int CommandId { get; set; }
        public string RequestName { get; set; }
        public string RequestDescription { get; set; }
        public string ResponseName { get; set; }
        public string ResponseDescription { get; set; }
        public string CommandVarName { get; set; }

        /// <summary>
        /// A null sorts before any instance and two nulls are equal; otherwise the order is by
        /// CommandId.
        /// </summary>
        public int Compare(CommandData x, CommandData y)
        {
            if (x == null)
            {
                return y == null ? 0 : -1;
            }
            if (y == null)
            {
                return 1;
            }
            return x.CommandId.CompareTo(y.CommandId);
        }
    }
}
