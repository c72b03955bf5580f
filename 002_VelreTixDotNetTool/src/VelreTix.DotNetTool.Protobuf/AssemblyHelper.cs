/*
 * Loads protobuf-net.dll and the DotNetty extension assembly from one build folder and looks types
 * up in them by full name; Assembly.GetType returns null when a name is not found.
 */
using System;
using System.Reflection;
using System.IO;

namespace VelreTix.DotNetTool.Protobuf
{
    public class AssemblyHelper
    {
        private string _basePath;
        /// <summary>
        /// These fields are static, so each new AssemblyHelper replaces the assemblies that every
        /// instance uses.
        /// </summary>
        private static Assembly _protobufNetAssembly;
        private static Assembly _nettyAssembly;

        public AssemblyHelper(string basePath)
        {
            this._basePath = basePath;
            _protobufNetAssembly = Assembly.LoadFrom(Path.Combine(basePath, "protobuf-net.dll"));
            _nettyAssembly = Assembly.LoadFrom(Path.Combine(basePath, "VelreTix.Extensions.DotNetty.dll"));
        }
        public Type GetProtoResponseType()
        {
            return _nettyAssembly.GetType("VelreTix.Extensions.DotNetty.ProtoResponse");
        }
        public Type GetProtoResponseGenericType()
        {
            // The `1 suffix is the runtime's name for a generic type with one type parameter, so
            // this returns the open ProtoResponse<T>.
            return _nettyAssembly.GetType("VelreTix.Extensions.DotNetty.ProtoResponse`1");
        }
        public Type GetDotNettyType(string name)
        {
            return _nettyAssembly.GetType(name);
        }
        public Type GetProtobufNetType(string name)
        {
            return _protobufNetAssembly.GetType(name);
        }
    }
}
