/*
 * Bundles a tag, its tag group and a position into a Java object, so that the three can be kept
 * wherever Android APIs need a Java.Lang.Object.
 */
using System;

using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.droid
{
    public class TagListItem : Java.Lang.Object
    {
        protected Tag _tag;
        protected TagGroup _tagGroup;
        protected int _position;


        public Tag Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public TagGroup TagGroup
        {
            get { return _tagGroup; }
            set { _tagGroup = value; }
        }

        public int Position
        {
            get { return _position; }
            set { _position = value; }
        }
    }
}
