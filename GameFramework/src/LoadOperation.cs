/*
 * Lets a load operation be yielded from a Unity coroutine: MoveNext returns true, keeping the
 * coroutine waiting, until IsDone holds; Update is the separate per-frame step ABManager calls.
 */
using System.Collections;

namespace GameFramework
{
    public abstract class LoadOperation : IEnumerator
    {
        public abstract bool Update();

        protected abstract bool IsDone();

        public object Current => null;

        public bool MoveNext()
        {
            return !IsDone();
        }

        public void Reset()
        {
        }
    }
}
