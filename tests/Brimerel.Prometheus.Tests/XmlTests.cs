/*
 * Tests the model base class and the XML item types. A small model checks when DataChanged fires,
 * and a Read helper feeds an XML string to an item's Process method, after which Value, Text,
 * TextInvariant, XmlValue, attributes, Parsed and Clone are checked. The culture-dependent test
 * switches the thread to German formatting and restores it in finally. The container test fills
 * child items registered by index from matching child elements and skips unknown ones.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using Brimerel.Prometheus.Mvp;
using Brimerel.Prometheus.Xml;
using Xunit;

namespace Brimerel.Prometheus.Tests
{
    public class XmlTests
    {
        /// <summary>A model of a program of the suite.</summary>
        private class Point : ModelBase<Point>
        {
            private int m_x;
            private int m_y;

            public int X
            {
                get { return m_x; }
                // Setters assign under Locker; the test below shows DataChanged held back until
                // the lock is released and not raised when the values end up unchanged.
                set { using (Locker) { m_x = value; } }
            }

            public int Y
            {
                get { return m_y; }
                set { using (Locker) { m_y = value; } }
            }

            /// <summary>
            /// Clone copies both coordinates and Equals compares them, so a clone equals its
            /// source.
            /// </summary>
            public override object Clone() { return new Point { m_x = m_x, m_y = m_y }; }
            public override bool Equals(Point other) { return other != null && other.m_x == m_x && other.m_y == m_y; }
            /// <summary>
            /// XOR of the coordinates keeps equal points at equal hash codes.
            /// </summary>
            public override int GetHashCode() { return m_x ^ m_y; }
        }

        private static T Read<T>(T item, string xml) where T : XmlCoreItem
        {
            // Process reads from a new XmlReader over the string. The same item is returned so
            // that a call can be asserted on inline, and reading into it again parses it again.
            item.Process(XmlReader.Create(new StringReader(xml)));
            return item;
        }

        [Fact]
        public void ModelFiresDataChangedOnceAfterTheBatch()
        {
            Point point = new Point();
            int changes = 0;
            point.DataChanged += (sender, e) => ++changes;
            // Two sets inside one lock give a single notification when the lock ends, not one per
            // setter.
            using (point.Locker)
            {
                point.X = 1;
                point.Y = 2;
                Assert.Equal(0, changes);
            }
            Assert.Equal(1, changes);
            // Setting X to its current value and taking an empty lock raise nothing, so the count
            // stays at one.
            point.X = 1;
            using (point.Locker)
            {
            }
            Assert.Equal(1, changes);
            // The clone equals its source through the object overload, and a string compares
            // unequal.
            Assert.True(point.Equals((object)point.Clone()));
            Assert.False(point.Equals("point"));
        }

        [Fact]
        public void BooleanItemsReadTheirVariants()
        {
            // XmlBool reads 1.0 as true but gives null for yes, so text it cannot read leaves the
            // value empty rather than false.
            Assert.True(Read(new XmlBool("b"), "<b>1.0</b>").Value);
            Assert.Null(Read(new XmlBool("b"), "<b>yes</b>").Value);
            // The declaration and the comment before the element are skipped. The attribute is
            // kept by name, Text keeps the source spelling Off, and XmlValue writes the value as
            // 0.
            XmlOnOff onOff = Read(new XmlOnOff("s"), "<?xml version=\"1.0\"?><!-- c --><s mode=\"x\">Off</s>");
            Assert.True(onOff.Parsed);
            Assert.False(onOff.Value);
            Assert.Equal("x", onOff["mode"]);
            Assert.Equal("Off", onOff.Text);
            Assert.Equal("0", onOff.XmlValue);
            // TextInvariant accepts lower-case on, and unreadable Text clears both Value and Text
            // to null.
            onOff.TextInvariant = "on";
            Assert.True(onOff.Value);
            onOff.Text = "maybe";
            Assert.Null(onOff.Value);
            Assert.Null(onOff.Text);

            // The polarity item reports its invariant text as Negative. The number variant reads
            // True, shows it as 1, and reads text 0 as false.
            XmlPositiveNegative polarity = Read(new XmlPositiveNegative("p"), "<p>Negative</p>");
            Assert.Equal("Negative", polarity.TextInvariant);
            XmlBoolNumber number = Read(new XmlBoolNumber("n"), "<n>True</n>");
            Assert.Equal("1", number.Text);
            number.Text = "0";
            Assert.False(number.Value);

            // Clone copies the value, the attributes and the text.
            XmlOnOff copy = (XmlOnOff)Read(new XmlOnOff("s"), "<s a=\"1\">On</s>").Clone();
            Assert.True(copy.Value);
            Assert.Equal("1", copy["a"]);
            Assert.Equal("On", copy.Text);
        }

        [Fact]
        public void ItemsSkipInvalidOrForeignElements()
        {
            // With valid="false" the element is not parsed and the value given to the constructor
            // stays. valid="YES" is accepted despite its case, and an element with another name is
            // not parsed.
            XmlBool invalid = Read(new XmlBool("b", true), "<b valid=\"false\">0</b>");
            Assert.False(invalid.Parsed);
            Assert.True(invalid.Value);
            Assert.True(Read(new XmlBool("b"), "<b valid=\"YES\">1</b>").Parsed);
            Assert.False(Read(new XmlBool("b"), "<other>1</other>").Parsed);

            // An attribute set on the item before reading must match the element's. kV differs
            // from V, so the element is skipped and Value stays null, while v matches regardless
            // of case.
            XmlDouble voltage = new XmlDouble("v", 2);
            voltage["unit"] = "V";
            Read(voltage, "<v unit=\"kV\">1.5</v>");
            Assert.False(voltage.Parsed);
            Assert.Null(voltage.Value);
            Read(voltage, "<v unit=\"v\">1.5</v>");
            Assert.True(voltage.Parsed);
            Assert.Equal(1.5, voltage.Value);
        }

        [Fact]
        public void NumberAndStringItemsConvert()
        {
            // German culture uses a comma for decimals and a dot for thousands, which keeps Text
            // apart from TextInvariant and XmlValue.
            CultureInfo previous = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                XmlDouble number = Read(new XmlDouble("d", 3), "<d>1234.5</d>");
                // The second constructor argument sets the decimal places: 3 gives 1234.500 in XML
                // and invariant text, and 1.234,500 in the current culture.
                Assert.Equal("1234.500", number.XmlValue);
                Assert.Equal("1234.500", number.TextInvariant);
                Assert.Equal("1.234,500", number.Text);
                // Text is parsed in the current culture, so 2,5 is 2.5; an unreadable invariant
                // text clears Value and XmlValue.
                number.Text = "2,5";
                Assert.Equal(2.5, number.Value);
                number.TextInvariant = "x";
                Assert.Null(number.Value);
                Assert.Null(number.XmlValue);
                // 0.25 shown with one decimal place gives 0.3, and Clone keeps both settings.
                XmlDouble copy = (XmlDouble)new XmlDouble("d", 1, 0.25).Clone();
                Assert.Equal("0.3", copy.TextInvariant);

                // 12000.000 reads as 12000, and the integer is formatted with group separators: a
                // dot in the German text, a comma in the invariant text.
                XmlInteger integer = Read(new XmlInteger("i"), "<i>12000.000</i>");
                Assert.Equal(12000, integer.Value);
                Assert.Equal("12.000", integer.Text);
                Assert.Equal("12,000", integer.TextInvariant);
                // XmlValue 1.5 is not a whole number and gives null; Text -7 sets the value, which
                // both XmlValue and a clone report.
                integer.XmlValue = "1.5";
                Assert.Null(integer.Value);
                integer.Text = "-7";
                Assert.Equal("-7", integer.XmlValue);
                Assert.Equal(-7, ((XmlInteger)integer.Clone()).Value);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = previous;
            }

            // XmlString keeps the element text unchanged, and its clone returns that text as
            // XmlValue.
            XmlString text = Read(new XmlString("s"), "<s>free text</s>");
            Assert.Equal("free text", text.Text);
            Assert.Equal("free text", ((XmlString)text.Clone()).XmlValue);
        }

        [Fact]
        public void ContainerDispatchesItsChildren()
        {
            XmlContainer container = new XmlContainer("scan");
            XmlDouble mass = new XmlDouble("mass", 4);
            XmlOnOff lockMass = new XmlOnOff("lock");
            // A child can be set only at an index already filled or at the next free one. So 0 and
            // then 1 succeed, while 3 after two children and 1 on an empty container throw.
            container[0] = mass;
            container[1] = lockMass;
            Assert.Throws<IndexOutOfRangeException>(() => container[3] = mass);
            Assert.Throws<IndexOutOfRangeException>(() => new XmlContainer("x")[1] = mass);

            // The unknown element is skipped together with its nested content, and each known
            // child element goes to the item of the same name.
            Read(container, "<scan><unknown><deep>1</deep></unknown><mass>445.12</mass><lock>On</lock></scan>");
            Assert.True(container.Parsed);
            Assert.Equal(445.12, mass.Value);
            Assert.True(lockMass.Value);
            // Reading the index one past the last child gives null rather than an exception.
            Assert.Null(container[2]);

            // The clone has its own children: reading into it changes its mass, while the original
            // item keeps 445.12.
            XmlContainer copy = (XmlContainer)container.Clone();
            Read(copy, "<scan><mass>1.5</mass></scan>");
            Assert.Equal(1.5, ((XmlDouble)copy[0]).Value);
            Assert.Equal(445.12, mass.Value);
            Assert.Equal("scan", copy.XmlName);
            // A root element with another name leaves a new container unparsed.
            Assert.False(Read(new XmlContainer("scan"), "<other />").Parsed);
        }
    }
}
