/*
 * Represents one match expression read from an "expr" XML element: the literal pattern text, an
 * expression type taken from the element's type attribute, and modifier flags taken from its child
 * element names. Construction runs LoadDataFromNode, which first resets everything to defaults and
 * then parses the element, setting each flag through its boolean property. Those six properties
 * keep the boolean fields and the ordered ExprModifiers list in step. ToString reads that list to
 * print the literal between slashes, then the type letter, then one letter per modifier.
 */
namespace MilaRo.Plugins.Msnp
{
    using System;
    using System.Text;
    using System.Xml;
    using System.Collections.Generic;

    /// <summary>
    /// Each member's underlying value is the character code of the letter TypeToChar returns for
    /// it, so a cast to char gives the same letter.
    /// </summary>
    public enum ExprType
    {
        Literal = 'x',
        Sre = 's',
        Ere = 'e',
        Glob = 'g',
    }

    /// <summary>
    /// As with ExprType, each value is its letter's character code. The XML loader matches members
    /// by name, so an element named "inverse" maps here, but one named "v" does not.
    /// </summary>
    public enum ExprModifier
    {
        Body = 'b',
        Header = 'h',
        Ignorecase = 'i',
        Inverse = 'v',
        Newline = 'n',
        FileName = 'f',
    }

    public class MsnpExprData : IRelationObjectData
    {
        /// <summary>
        /// Source element; null leaves the defaults set by LoadDataFromNode.
        /// </summary>
        private XmlElement Node;
        private string ExprLiteral;
        private ExprType ExprType;
        private bool ExprModifierBody;
        private bool ExprModifierHeader;
        private bool ExprModifierInverse;
        private bool ExprModifierIgnoreCase;
        private bool ExprModifierNewLine;
        private bool ExprModifierFileName;
        /// <summary>
        /// Holds the set modifiers in the order they were turned on, and ToString prints their
        /// letters in this order.
        /// </summary>
        private List<ExprModifier> ExprModifiers;

        /// <summary>
        /// Returns 'Z' for any value outside the four members, such as an out-of-range integer cast
        /// to ExprType, and ToString prints nothing for 'Z'.
        /// </summary>
        public static char TypeToChar(ExprType type) {
            switch(type) {
            case (ExprType.Literal):
                return 'x';
            case (ExprType.Sre):
                return 's';
            case (ExprType.Ere):
                return 'e';
            case (ExprType.Glob):
                return 'g';
            }

            return 'Z';
        }

        /// <summary>
        /// Same mapping and 'Z' fallback as TypeToChar, for the six modifiers.
        /// </summary>
        public static char ModifierToChar(ExprModifier type) {
            switch(type) {
            case (ExprModifier.Body):
                return 'b';
            case (ExprModifier.Header):
                return 'h';
            case (ExprModifier.Ignorecase):
                return 'i';
            case (ExprModifier.Inverse):
                return 'v';
            case (ExprModifier.Newline):
                return 'n';
            case (ExprModifier.FileName):
                return 'f';
            }

            return 'Z';

        }

        public MsnpExprData() : this(null) {
            
        }

        public MsnpExprData(XmlElement DataNode) {
            this.Node = DataNode;
            this.LoadDataFromNode();
        }

        /// <summary>
        /// The list must be created before any flag property is set, because every setter reads and
        /// updates it.
        /// </summary>
        private void LoadDataFromNode() {
            this.Literal = "";
            this.ExprType = ExprType.Sre;
            this.ExprModifiers = new List<ExprModifier>();

            if (this.Node == null)
                return;

            // A non-null element with any other name is rejected, so callers must pass the "expr"
            // element itself, not its parent.
            if (this.Node.Name != "expr") {
                throw new Exception("Not a valid expr data serialization.");
            }

            // This starts as all descendant text. The loop below then replaces it with each direct
            // text child in turn, so for <expr type="sre">abc<ignorecase/></expr> the literal is
            // "abc".
            this.Literal = this.Node.InnerText;

            // GetAttribute returns an empty string when the attribute is absent, and Enum.Parse
            // throws on an empty or unknown name, so the type attribute is required. Its case does
            // not matter, so "SRE" and "sre" both give Sre.
            this.SetType(this.Node.GetAttribute("type"));

            foreach (XmlNode testNode in this.Node.ChildNodes) {
                // Child elements whose names parse as a modifier set the matching flag. Names that
                // do not parse are ignored by the empty catch, and other nodes, such as a comment,
                // CDATA or whitespace, are skipped.
                if (testNode.NodeType != XmlNodeType.Text) {
                    XmlElement newElem = testNode as XmlElement;
                    if (newElem == null) continue;
                    string elemName = newElem.Name;
                    try {
                        // The name is matched case-insensitively, so <IgnoreCase/> and
                        // <ignorecase/> both give Ignorecase. The value is added to the list here,
                        // and the property setter below then finds it present and does not add it
                        // again.
                        ExprModifier Modifier = (ExprModifier)Enum.Parse(typeof(ExprModifier), elemName, true);
                        this.ExprModifiers.Add(Modifier);
                        switch(Modifier) {
                        case ExprModifier.Body:
                            this.Body = true;
                            break;
                        case ExprModifier.Header:
                            this.Header = true;
                            break;
                        case ExprModifier.Ignorecase:
                            this.IgnoreCase = true;
                            break;
                        case ExprModifier.Inverse:
                            this.Inverse = true;
                            break;
                        case ExprModifier.Newline:
                            this.NewLine = true;
                            break;
                        case ExprModifier.FileName:
                            this.FileName = true;
                            break;
                        }
                        continue;
                    } catch {
                        continue;
                    }
                }

                // Only text nodes reach this line. The field is written directly, and a later text
                // child overwrites an earlier one.
                ExprLiteral = testNode.InnerText;
            }
        }

        /// <summary>
        /// Example: Literal "abc", type Sre, and IgnoreCase set before Body give "/abc/sib".
        /// </summary>
        public override string ToString() {
            StringBuilder result = new StringBuilder();

            result.Append("/" + this.Literal + "/");
            char letter = TypeToChar(this.Type);
            if (letter != 'Z') {
                result.Append(letter);
            }

            foreach (ExprModifier modifier in this.ExprModifiers) {
                letter = ModifierToChar(modifier);
                if (letter != 'Z') {
                    result.Append(letter);
                }
            }

            return result.ToString();
        }

        public string Literal {
            get {
                return this.ExprLiteral;
            }
            set {
                this.ExprLiteral = value;
            }
        }

        public ExprType Type {
            get {
                return this.ExprType;
            }
            set {
                this.ExprType = value;
            }
        }

        /// <summary>
        /// Only called from LoadDataFromNode, so a parse failure propagates out of the constructor.
        /// </summary>
        private void SetType(string type) {
            this.Type = (ExprType)Enum.Parse(typeof(ExprType), type, true);
        }

        /// <summary>
        /// Setting true adds the modifier to the list once, however often it is repeated, and
        /// setting false removes it. Header, Inverse, IgnoreCase, NewLine and FileName below follow
        /// the same pattern.
        /// </summary>
        public bool Body {
            get { return this.ExprModifierBody; }
            set {
                this.ExprModifierBody = value;
                if (value == true) {
                    if (!this.ExprModifiers.Contains(ExprModifier.Body))
                        this.ExprModifiers.Add(ExprModifier.Body);
                }
                if (value == false) {
                    if (this.ExprModifiers.Contains(ExprModifier.Body))
                        this.ExprModifiers.Remove(ExprModifier.Body);
                }
            }
        }

        public bool Header {
            get { return this.ExprModifierHeader; }
            set {
                this.ExprModifierHeader = value;
                if (value == true) {
                    if (!this.ExprModifiers.Contains(ExprModifier.Header))
                        this.ExprModifiers.Add(ExprModifier.Header);
                }
                if (value == false) {
                    if (this.ExprModifiers.Contains(ExprModifier.Header))
                        this.ExprModifiers.Remove(ExprModifier.Header);
                }
            }
        }

        public bool Inverse {
            get { return this.ExprModifierInverse; }
            set {
                this.ExprModifierInverse = value;
                if (value == true) {
                    if (!this.ExprModifiers.Contains(ExprModifier.Inverse))
                        this.ExprModifiers.Add(ExprModifier.Inverse);
                }
                if (value == false) {
                    if (this.ExprModifiers.Contains(ExprModifier.Inverse))
                        this.ExprModifiers.Remove(ExprModifier.Inverse);
                }
            }
        }

        public bool IgnoreCase {
            get { return this.ExprModifierIgnoreCase; }
            set {
                this.ExprModifierIgnoreCase = value;
                if (value == true) {
                    if (!this.ExprModifiers.Contains(ExprModifier.Ignorecase))
                        this.ExprModifiers.Add(ExprModifier.Ignorecase);
                }
                if (value == false) {
                    if (this.ExprModifiers.Contains(ExprModifier.Ignorecase))
                        this.ExprModifiers.Remove(ExprModifier.Ignorecase);
                }
            }
        }

        public bool NewLine {
            get { return this.ExprModifierNewLine; }
            set {
                this.ExprModifierNewLine = value;
                if (value == true) {
                    if (!this.ExprModifiers.Contains(ExprModifier.Newline))
                        this.ExprModifiers.Add(ExprModifier.Newline);
                }
                if (value == false) {
                    if (this.ExprModifiers.Contains(ExprModifier.Newline))
                        this.ExprModifiers.Remove(ExprModifier.Newline);
                }
            }
        }

        public bool FileName {
            get { return this.ExprModifierFileName; }
            set {
                this.ExprModifierFileName = value;
                if (value == true) {
                    if (!this.ExprModifiers.Contains(ExprModifier.FileName))
                        this.ExprModifiers.Add(ExprModifier.FileName);
                }
                if (value == false) {
                    if (this.ExprModifiers.Contains(ExprModifier.FileName))
                        this.ExprModifiers.Remove(ExprModifier.FileName);
                }
            }
        }

    }
}
