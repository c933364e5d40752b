/*
 * Holds a measurement's comments between XML read and write. ParseComments turns each "comment"
 * child of a node into a private Comment, and AddComments writes them back under a new "comments"
 * element with value, createdby and createddate children.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Jallavia.Breeze.Api.Util.XmlProperties;

namespace Jallavia.Breeze.Api.Entry.Measurements
{
    public class CommentList
    {
        private readonly List<Comment> _comments = new List<Comment>();

        /// <summary>
        /// Only direct children named exactly "comment" are taken; repeated calls append, so
        /// parsing the same node twice duplicates entries.
        /// </summary>
        public void ParseComments(XmlNode node)
        {
            var commentElements = node.ChildNodes;
            for (var i = 0; i < commentElements.Count; i++)
            {
                if (commentElements[i].Name.Equals("comment"))
                    _comments.Add(new Comment(commentElements[i]));
            }
        }

        public void AddComments(XmlNode parent)
        {
            // The "comments" element is added even when the list is empty.
            var comments = XmlParserHelper.AddElement(parent, "comments");
            foreach(var comment in _comments)
            {
                if (comment != null)
                {
                    var commentsNode = XmlParserHelper.AddElement(comments, "comment");
                    XmlParserHelper.AddElement(commentsNode, "value", comment.Text);
                    XmlParserHelper.AddElement(commentsNode, "createdby", comment.CreatedBy);
                    XmlParserHelper.AddElement(commentsNode, "createddate", comment.Date);
                }
            }
        }

        private class Comment
        {

            /// <summary>
            /// Sub-element names match case-sensitively; a missing one leaves its field null, and a
            /// repeated one overwrites the earlier value.
            /// </summary>
            public Comment(XmlNode node)
            {
                var subNodes = node.ChildNodes;
                for (var i = 0; i < subNodes.Count; i++)
                {
                    var subNodeName = subNodes[i].Name;
                    if (subNodeName.Equals("value"))
                        Text = subNodes[i].InnerText;
                    else if (subNodeName.Equals("createddate"))
                        Date = subNodes[i].InnerText;
                    else if (subNodeName.Equals("createdby"))
                        CreatedBy = subNodes[i].InnerText;
                }
            }

            public readonly string Text;
            public readonly string Date;
            public readonly string CreatedBy;

            public override string ToString()
            {
                // Returns null when the comment had no value element.
                return Text;
            }
        }
    }
}
