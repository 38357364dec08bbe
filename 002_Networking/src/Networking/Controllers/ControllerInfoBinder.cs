using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Networking.Controllers
{
    // Only lets the expected controller info and the value types it holds through when decoding received data
    sealed class ControllerInfoBinder : SerializationBinder
    {
        readonly Type infoType;
        readonly HashSet<Type> memberValueTypes = new HashSet<Type>();

        public ControllerInfoBinder(Type infoType)
        {
            this.infoType = infoType;
            AddMemberValueTypes(infoType);
        }

        private void AddMemberValueTypes(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type fieldType = field.FieldType;
                if (fieldType.IsValueType && memberValueTypes.Add(fieldType))
                {
                    AddMemberValueTypes(fieldType);
                }
            }
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType(typeName + ", " + assemblyName);

            if (type != null && (type == infoType || memberValueTypes.Contains(type)))
            {
                return type;
            }

            throw new SerializationException("Refusing to decode type " + typeName);
        }
    }
}
