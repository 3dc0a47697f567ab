using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Com.Evdanor.Evdanor_transfer.Logging;

namespace Com.Evdanor.Evdanor_transfer.Utils.Task
{
	/** <summary>Helper function used to display a tree in the log. The simplest way to display the tree is :</summary>
		<example>TreeNodeDisplayer.Print (rootTreeNode);</example> */
	public static class TreeNodeDisplayer<T>
	{
		/// <summary>
		/// Each tree level uses this many output rows: the node labels, the '|' connector, and the
		/// dash bar spanning the children.
		/// </summary>
		const int Line = 3;
		/// <summary>
		/// Extra padding after each label keeps sibling blocks apart; any excess is trimmed back to
		/// the display width below.
		/// </summary>
		const int BonusSpace = 2;

		public static void PrintVert (ITreeNode<T> self)
		{
			StringBuilder build = new StringBuilder ();
			InternalPrintVert (self, build);
			LoggerManager.Log.Info (build.ToString ());
		}

		static void InternalPrintVert (ITreeNode<T> self, StringBuilder build, StringBuilder pref = null)
		{
			// Only the root call has no prefix. It starts the output on a fresh line and gets no
			// branch glyph.
			if (pref == null)
			{
				pref = new StringBuilder ("");
				build.Append ("\r\n");
			}
			else
			{

				// The prefix's last character says whether the parent was a last child: a space
				// means no more siblings, so the corner glyph is used.
				string begin = pref.ToString ().Substring (0, pref.Length - 1);
				build.Append (begin);

				if (pref[pref.Length - 1] == ' ')
					build.Append (" └");
				else
					build.Append ('├');

				build.Append ("———");
			}
			build.Append (self);
			build.Append ("\r\n");
			StringBuilder prefNew = new StringBuilder (pref.ToString ());
			prefNew.Append ("   │");

			int i = 0;
			foreach (var child in self.GetChilds ())
			{
				i++;
				// Children before the last one pass on a prefix ending in '│' to keep the vertical
				// rule running. The last child gets spaces instead.
				if (i != self.GetChilds ().Count)
					InternalPrintVert (child, build, prefNew);
				else
				{
					prefNew = new StringBuilder (pref.ToString ());
					prefNew.Append ("   ");

					InternalPrintVert (child, build, prefNew);
				}
			}
		}

		/** <summary>Print a vertical tree</summary> */
		public static void Print (ITreeNode<T> self)
		{
			var preList = new List<StringBuilder> ();
			InternalPrint (self, preList);
			var sb = new StringBuilder ();
			sb.Append ("\r\n");
			foreach (var row in preList)
			{
				sb.Append (row);
				sb.Append ("\r\n");
			}
			LoggerManager.Log.Info (sb.ToString ());
		}

		/** <summary>Internal print function, used to display each node</summary>
		 	<param name="self">Current node</param>
		 	<param name="list">List of lines. Each node are display on different lines</param>
		 	<param name="lvl">Level of tree</param>
		 	<param name="first">If current node is the first one</param>
		 	<param name="last">If current node is the last one</param>
		*/
		static void InternalPrint (ITreeNode<T> self, List<StringBuilder> list, int lvl = 0, bool first = false, bool last = false)
		{
			// Makes sure all three rows of this level exist before writing into them. Example:
			// level 1 needs rows 0 to 5.
			while (list.Count <= lvl * Line + Line - 1)
			{
				list.Add (new StringBuilder ());
			}
			StringBuilder target = list[lvl * Line];

			int DecalageFinal = 0;
			if (lvl > 0)
			{
				// A parent wider than its children centres them, so the first child is shifted by
				// the parent's first-child position.
				if (GetWidth (self.GetParent ()) > GetChildsWidth (self.GetParent ()))
					DecalageFinal = GetFirstChildPos (self.GetParent ());


				if (DecalageFinal < 0)
					DecalageFinal = 0;
			}

			//Space before the first child
			if (DecalageFinal > 0 & first)
			{
				target.Append (' ', DecalageFinal - GetWidth (self) / 2);
			}
			int Begin = target.Length;

			// The label is centred in its display width. Example: label "ab" has width 4; with
			// children totalling 10, it gets 3 spaces on each side.
			target.Append (' ', (GetDisplayWidth (self) - GetWidth (self)) / 2);
			target.Append (self);
			target.Append (' ', (GetDisplayWidth (self) - GetWidth (self)) / 2 + BonusSpace + 1);//Space is here to have a space between each englobbed tree bloc

			while (target.Length - Begin < GetDisplayWidth (self))
			{
				target.Append (' ');
			}
			//remove bonus space
			while (target.Length - Begin > GetDisplayWidth (self))
			{
				target.Remove (target.Length - 1, 1);
			}

			//Space after the last child
			if (DecalageFinal > 0 & last)
			{
				target.Append (' ', Math.Max (0, DecalageFinal - GetWidth (self) / 2 + 1));
			}

			//Add lines and arrow if necessary
			if (self.GetChilds ().Count > 0)
			{
				target = list[lvl * Line + 1];
				target.Append (' ', GetDisplayWidth (self) / 2);
				target.Append ('|');
				target.Append (' ', (GetDisplayWidth (self) - 1) / 2);

				target = list[lvl * Line + 2];
				target.Append (' ', GetFirstChildPos (self));
				target.Append ('-', GetChildsDelta (self));
				target.Append (' ', GetFirstChildPos (self));
			}

			//Process childs
			int cpt = 0;
			foreach (var child in self.GetChilds ())
			{
				cpt++;
				InternalPrint (child, list, lvl + 1, cpt == 1, cpt == self.GetChilds ().Count);
			}
		}

		/// <summary>
		/// Label length plus 2, so "ab" gives 4.
		/// </summary>
		static int GetWidth (ITreeNode<T> self)
		{
			return self.ToString ().Length + Line - 1;
		}

		static int GetChildsWidth (ITreeNode<T> self)
		{
			int cpt = 0;
			foreach (var child in self.GetChilds ())
			{
				cpt += GetDisplayWidth (child);
			}
			return cpt;
		}

		/// <summary>
		/// A node takes whichever is wider, its own label or its children together, so subtrees
		/// never overlap.
		/// </summary>
		static int GetDisplayWidth (ITreeNode<T> self)
		{
			int childwidth = GetChildsWidth (self);
			if (childwidth <= GetWidth (self))
				childwidth = GetWidth (self);

			return childwidth;
		}

		static int GetFirstChildPos (ITreeNode<T> self)
		{
			int tmp = 0;
			if (self.GetChilds ().Count > 0)
			{
				tmp = GetDisplayWidth (self.GetChilds ()[0]) / 2;//First tree parent width / 2
				if (GetWidth (self) > GetChildsWidth (self))
					tmp += (GetWidth (self) - GetChildsWidth (self)) / 2;
			}

			return tmp;
		}

		static int GetLastChildPos (ITreeNode<T> self)
		{
			int tmp = 0;
			if (self.GetChilds ().Count > 0)
			{
				// Measured from the node's left edge to the middle of the last child's block.
				tmp = GetDisplayWidth (self) - GetDisplayWidth (self.GetChilds ()[self.GetChilds ().Count - 1]) / 2;
				if (GetWidth (self) > GetChildsWidth (self))
					tmp -= (GetWidth (self) - GetChildsWidth (self)) / 2;
			}
			return tmp;
		}

		/** <summary>Diff of First pos child and Last pos child</summary> */
		static int GetChildsDelta (ITreeNode<T> self)
		{
			return GetLastChildPos (self) - GetFirstChildPos (self);
		}
	}
}
