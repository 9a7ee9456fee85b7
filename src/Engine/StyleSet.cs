using System;
using System.Xml;

namespace NoteMark.Engine
{
    public class StyleSet
    {
        public StyleSet(XmlDocument doc, TyporaStyle style) { throw new NotImplementedException(); }
        public int Resolve(string name) { throw new NotImplementedException(); }
        public static bool HeadingSpace(string name, out string spaceBefore, out string spaceAfter) { throw new NotImplementedException(); }
        public int UpdateExistingDefs() { throw new NotImplementedException(); }
        public void HeadingStyle(string name, out string font, out string sizePt, out string color, out bool? bold) { throw new NotImplementedException(); }
        public int BodyIndex() { throw new NotImplementedException(); }
        public string StyleNameOf(int index) { throw new NotImplementedException(); }
    }
}
