// Stand-in for UnityEngine.AndroidJavaObject/AndroidJavaClass: there is no Android activity here, each call is printed.
using System;
using System.Linq;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        private readonly string _name;

        internal AndroidJavaObject(string name)
        {
            _name = name;
        }

        public void Call(string methodName, params object[] args)
        {
            Console.WriteLine("AndroidJavaObject(" + _name + ").Call(" + string.Join(", ", new object[] { methodName }.Concat(args)) + ")");
        }

        // A field holding a Java object gives an AndroidJavaObject named after the field.
        public T GetStatic<T>(string fieldName)
        {
            Console.WriteLine("AndroidJavaObject(" + _name + ").GetStatic(" + fieldName + ")");
            return typeof(T) == typeof(AndroidJavaObject) ? (T)(object)new AndroidJavaObject(fieldName) : default(T);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }
    }
}
