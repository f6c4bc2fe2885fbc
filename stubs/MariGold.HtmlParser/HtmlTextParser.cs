// Stand-in for MariGold.HtmlParser (package not served): HtmlTextParser with FindFirst, Traverse and Current, the
// members OnboardingLogic calls to read an attribute of the onboarding page. It walks the start tags of the text in
// document order; each node has its tag and its attributes (names in lower case, values unquoted).
using System.Text.RegularExpressions;

namespace MariGold.HtmlParser
{
    public interface IHTMLNode
    {
        string Tag { get; }

        Dictionary<string, string> Attributes { get; }
    }

    public class HtmlTextParser
    {
        private static readonly Regex _startTag = new Regex(@"<(?<tag>![^\s>]+(?:\s+[a-z]+)?|[a-z][^\s/>]*)(?<attributes>[^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex _attribute = new Regex(@"(?<name>[^\s=/>""']+)(?:\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s>]+)))?", RegexOptions.Singleline);

        private readonly List<IHTMLNode> _nodes;
        private int _index = -1;

        public HtmlTextParser(string html)
        {
            _nodes = _startTag.Matches(html ?? string.Empty)
                .Select(match => (IHTMLNode)new HtmlNode(match.Groups["tag"].Value, ParseAttributes(match.Groups["tag"].Value, match.Groups["attributes"].Value)))
                .ToList();
        }

        /// <summary>
        /// The node reached by FindFirst or Traverse; null before either and after the last node.
        /// </summary>
        public IHTMLNode Current => _index >= 0 && _index < _nodes.Count ? _nodes[_index] : null;

        /// <summary>
        /// Moves to the first node whose tag is the given one (e.g. "div" or "!DOCTYPE html"); false when there is none.
        /// </summary>
        public bool FindFirst(string tag)
        {
            _index = _nodes.FindIndex(node => node.Tag.Equals(tag, StringComparison.OrdinalIgnoreCase));
            return _index >= 0;
        }

        /// <summary>
        /// Moves to the next node in document order; false when there is none.
        /// </summary>
        public bool Traverse()
        {
            if (_index < _nodes.Count)
                _index++;
            return _index < _nodes.Count;
        }

        private static Dictionary<string, string> ParseAttributes(string tag, string text)
        {
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (tag.StartsWith('!'))
                return attributes;

            foreach (Match match in _attribute.Matches(text))
                attributes[match.Groups["name"].Value.ToLowerInvariant()] = match.Groups["value"].Success ? match.Groups["value"].Value : string.Empty;
            return attributes;
        }

        private sealed class HtmlNode : IHTMLNode
        {
            public HtmlNode(string tag, Dictionary<string, string> attributes)
            {
                Tag = tag;
                Attributes = attributes;
            }

            public string Tag { get; }

            public Dictionary<string, string> Attributes { get; }
        }
    }
}
