using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Networking.Controllers
{
    // Only lets the expected controller info and the types it holds through when decoding received data
    sealed class ControllerInfoBinder : SerializationBinder
    {
        readonly Type infoType;
        readonly HashSet<Type> memberTypes = new HashSet<Type>();

        // derivedTypes: the classes that the info holds in place of the base class its fields name
        public ControllerInfoBinder(Type infoType, params Type[] derivedTypes)
        {
            this.infoType = infoType;
            AddMemberTypes(infoType);
            foreach (Type derivedType in derivedTypes)
            {
                AddType(derivedType);
            }
        }

        private void AddMemberTypes(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!field.IsNotSerialized)
                {
                    AddType(field.FieldType);
                }
            }
        }

        private void AddType(Type type)
        {
            // Add returns false for a type already seen, which ends the recursion on types that
            // refer to themselves or to each other.
            if (!memberTypes.Add(type))
            {
                return;
            }

            if (type.IsArray)
            {
                AddType(type.GetElementType());
            }
            else if (type.IsValueType || !type.IsGenericType)
            {
                AddMemberTypes(type);
            }
            else
            {
                // A list or dictionary holds its type arguments; a dictionary is written as its comparer and its key/value pairs
                foreach (Type argument in type.GetGenericArguments())
                {
                    AddType(argument);
                }

                if (type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    AddType(typeof(KeyValuePair<,>).MakeGenericType(type.GetGenericArguments()));
                    // The formatter writes the dictionary's comparer, so the concrete type of the
                    // default comparer, taken from a fresh empty instance, must also pass.
                    memberTypes.Add(type.GetProperty("Comparer").GetValue(Activator.CreateInstance(type)).GetType());
                }
            }
        }

        public override Type BindToType(string assemblyName, string typeName)
        {
            // Type.GetType returns null for a type it cannot find, which also ends in the refusal
            // below.
            Type type = Type.GetType(typeName + ", " + assemblyName);

            if (type != null && (type == infoType || memberTypes.Contains(type)))
            {
                return type;
            }

            // Throwing aborts the whole Deserialize call; the unknown type is not skipped.
            throw new SerializationException("Refusing to decode type " + typeName);
        }
    }
}
