// Stand-in for UnityEngine's AsyncOperation (host engine, not rebuilt): operations here finish at once.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone => true;
        public float progress => 1f;
        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add => value?.Invoke(this);
            remove { }
        }
    }
}
