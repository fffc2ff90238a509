/*
 * Wraps a non-generic Stack of strings and adds lookup by depth from the top; most reads return an
 * empty string instead of failing.
 */
using System.Collections;

namespace Renlarex.Shared.Elster
{
    public class StringStack
    {
        private Stack _stack;

        public StringStack()
        {
            _stack = new Stack();
        }

        public void Push(string newTopElement)
        {
            _stack?.Push(newTopElement);
        }

        /// <summary>
        /// Stack enumerates from top to bottom, so index 0 is the top element; an index at or past
        /// Count, or a negative one, returns an empty string.
        /// </summary>
        public string Peek(int index = 0)
        {
            string ret = string.Empty;

            if (_stack != null && index < _stack.Count)
            {
                int i = 0;
                foreach (string element in _stack)
                {
                    if (index == i)
                    {
                        ret = element;
                        break;
                    }

                    i++;
                }
            }

            return ret;
        }

        public string Pop()
        {
            string ret = string.Empty;

            if (_stack != null)
            {
                // Stack.Pop throws InvalidOperationException on an empty stack, so callers must
                // check first; the empty-string default covers only a null _stack.
                ret = _stack.Pop().ToString();
            }

            return ret;
        }

        public bool Contains(string element)
        {
            bool ret = false;

            if (_stack != null)
            {
                ret = _stack.Contains(element);
            }

            return ret;
        }
    }
}
