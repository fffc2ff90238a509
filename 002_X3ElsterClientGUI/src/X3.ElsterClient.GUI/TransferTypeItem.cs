/*
 * Pairs a TransferType with its display text. ToString returns that text, so a list control shows
 * it. Equals matches either another item with the same type and text, or a plain string equal to
 * the text.
 */
namespace X3.ElsterClient.GUI
{
    using System;

    class TransferTypeItem
    {
        private TransferType _type;
        private string _text;

        public TransferType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public TransferTypeItem(TransferType type, string text)
        {
            _type = type;
            _text = text;
        }

        public override bool Equals(object obj)
        {
            TransferTypeItem item = obj as TransferTypeItem;
            if(item != null)
            {
                // Both the type and the text must match. string.Equals treats two null texts as
                // equal.
                return Equals(_type, item._type) && string.Equals(_text, item._text);
            }
            string text = obj as string;
            if(text == null)
            {
                return false;
            }
            // A string is compared only with the text, case-sensitively, and the type is ignored.
            return _text.Equals(text);
        }
        public override string ToString()
        {
            return _text;
        }
    }
}
