/*
 * Lazily creates one shared instance of T per closed generic type, with double-checked locking so
 * concurrent first reads still get a single object; Activator needs a public parameterless
 * constructor on T, otherwise the first read throws.
 */
using System;

namespace Wrench.API.WinUI3.Helper
{
    internal class WrenchSingleton<T> where T : class
    {
        internal static T instance = default(T);
        static readonly object lockObject = new object();

        internal static T TypeInstance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockObject)
                    {
                        if (instance == null)
                        {
                            instance = (T)Activator.CreateInstance(typeof(T));
                        }
                    }
                }
                return instance;
            }
        }
    }
}
