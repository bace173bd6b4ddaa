/*
 * Keeps event handlers keyed by EventKind in one of three shapes: empty, a single kind and handler
 * held inline, or a Delegate array indexed by the kind's byte value. Set moves between these
 * shapes, promoting a single entry to an array when a second kind arrives and trimming or emptying
 * the array as handlers are removed. The readers cast _obj by _tag, so both must always change
 * together.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace JalleDor.UI
{
    [Union]
    internal partial struct HandlerStore : IUnion
    {
        private const byte TagEmpty = 0;
        private const byte TagSingle = 1;
        private const byte TagArray = 2;

        /// <summary>
        /// Holds the lone Delegate in the single shape and the Delegate[] in the array shape.
        /// </summary>
        private object _obj;
        /// <summary>
        /// Used only in the single shape; in the array shape it is reset to default because the
        /// index identifies the kind.
        /// </summary>
        private EventKind _kind;
        private byte _tag;

        public HandlerStore(SingleHandler single)
        {
            _obj = single.Handler;
            _kind = single.Kind;
            _tag = TagSingle;
        }
        
        public HandlerStore(Delegate[] array)
        {
            _obj = array;
            _kind = default;
            _tag = TagArray;
        }
    }

    internal partial struct HandlerStore //properties
    {
        public readonly bool HasValue => _tag != TagEmpty;
        /// <summary>
        /// The single shape is rebuilt as a new SingleHandler on each read.
        /// </summary>
        public readonly object Value => _tag switch
        {
            TagSingle => new SingleHandler(_kind, (Delegate)_obj),
            TagArray => (Delegate[])_obj,
            _ => null
        };
    }

    internal partial struct HandlerStore //methods
    {
        public readonly bool TryGetValue(out SingleHandler value)
        {
            if (_tag == TagSingle)
            {
                value = new SingleHandler(_kind, (Delegate)_obj);
                return true;
            }
            value = default;
            return false;
        }

        public readonly bool TryGetValue([NotNullWhen(true)] out Delegate[] value)
        {
            if (_tag == TagArray)
            {
                value = (Delegate[])_obj;
                return true;
            }
            value = null;
            return false;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public readonly Delegate Get(EventKind kind)
        {
            if (_tag == TagEmpty)
            {
                return null;
            }
            if (_tag == TagSingle)
            {
                if (_kind != kind)
                {
                    return null;
                }
                return (Delegate)_obj;
            }
            Delegate[] arr = (Delegate[])_obj;
            // The unsigned comparison returns null for any kind past the array's end instead of
            // throwing.
            int i = (byte)kind;
            if ((uint)i >= (uint)arr.Length)
            {
                return null;
            }
            return arr[i];
        }

        /// <summary>
        /// A null handler removes that kind's entry, and a non-null handler adds or replaces it.
        /// </summary>
        public void Set(EventKind kind, Delegate handler)
        {
            if (handler == null)
            {
                if (_tag == TagEmpty)
                {
                    return;
                }
                if (_tag == TagSingle)
                {
                    if (_kind == kind)
                    {
                        this = default;
                    }
                    return;
                }
                Delegate[] arr = (Delegate[])_obj;
                int i = (byte)kind;
                if ((uint)i >= (uint)arr.Length)
                {
                    return;
                }
                arr[i] = null;
                // Trailing empty slots are trimmed: with length 4, clearing slot 3 while slot 1
                // stays set leaves count 2, so the array shrinks to 2.
                int count = arr.Length;
                while (count > 0 && arr[count - 1] == null)
                {
                    count--;
                }
                if (count == 0)
                {
                    this = default;
                    return;
                }
                if (count != arr.Length)
                {
                    Array.Resize(ref arr, count);
                    _obj = arr;
                }
                return;
            }
            if (_tag == TagEmpty)
            {
                _obj = handler;
                _kind = kind;
                _tag = TagSingle;
                return;
            }
            if (_tag == TagSingle)
            {
                if (_kind == kind)
                {
                    _obj = handler;
                    return;
                }
                // Promotion sizes the array for the larger index, so an existing kind of value 2
                // plus a new kind of value 5 gives length 6 with slots 2 and 5 filled.
                int prev = (byte)_kind;
                int next = (byte)kind;
                Delegate[] arr = new Delegate[Math.Max(prev, next) + 1];
                arr[prev] = (Delegate)_obj;
                arr[next] = handler;
                _obj = arr;
                _kind = default;
                _tag = TagArray;
                return;
            }
            Delegate[] existing = (Delegate[])_obj;
            int index = (byte)kind;
            if (index >= existing.Length)
            {
                // Growth takes the larger of doubling and fitting the index, capped at 44; length
                // 3 with index 5 gives max(6, 6) = 6.
                int newCapacity = Math.Min(44, Math.Max(index + 1, existing.Length * 2));
                Array.Resize(ref existing, newCapacity);
                _obj = existing;
            }
            existing[index] = handler;
        }
        
        public void CopyFrom(scoped in HandlerStore source)
        {
            if (source._tag == TagEmpty)
            {
                // An existing array is kept with every slot cleared rather than dropped, so this
                // store keeps the array tag.
                if (_tag == TagArray)
                {
                    Delegate[] arr = (Delegate[])_obj;
                    Array.Clear(arr, 0, arr.Length);
                    return;
                }
                this = default;
                return;
            }
            if (source._tag == TagSingle)
            {
                this = source;
                return;
            }
            Delegate[] srcArr = (Delegate[])source._obj;
            if (_tag != TagArray)
            {
                // A new array is allocated so the two stores never share one array.
                Delegate[] arr = new Delegate[srcArr.Length];
                Array.Copy(srcArr, arr, srcArr.Length);
                _obj = arr;
                _kind = default;
                _tag = TagArray;
                return;
            }
            Delegate[] dstArr = (Delegate[])_obj;
            if (dstArr.Length < srcArr.Length)
            {
                Array.Resize(ref dstArr, srcArr.Length);
                _obj = dstArr;
            }
            // A shorter destination is grown first, and slots past the source's length are then
            // cleared so no old handler survives.
            Array.Copy(srcArr, dstArr, srcArr.Length);
            if (dstArr.Length > srcArr.Length)
            {
                Array.Clear(dstArr, srcArr.Length, dstArr.Length - srcArr.Length);
            }
        }
    }
}
