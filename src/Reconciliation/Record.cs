/*
 * Holds one reconciliation entry in nine private fields, each reached only through its own get and
 * set method pair. No method reads or changes more than one field, so the setters can be called in
 * any order.
 */
using System.Dynamic;
using System.Runtime.CompilerServices;

namespace Reconciliation
{
	public class Record
	{
		/// <summary>
		/// Text fields stay null and number fields stay zero until their setter is called.
		/// </summary>
		private string name;

		private string title;

		private int index;

		private int size;

		private int offset;

		private int limit;

		private int priority;

		private string tag;

		private string description;

		[SpecialName]
		public string GetName()
		{
			return name;
		}

		[SpecialName]
		public void SetName(string value)
		{
			name = value;
		}

		[SpecialName]
		public string GetTitle()
		{
			return title;
		}

		[SpecialName]
		public void SetTitle(string value)
		{
			title = value;
		}

		[SpecialName]
		public int GetIndex()
		{
			return index;
		}

		[SpecialName]
		public void SetIndex(int value)
		{
			index = value;
		}

		[SpecialName]
		public int GetSize()
		{
			return size;
		}

		[SpecialName]
		public void SetSize(int value)
		{
			size = value;
		}

		[SpecialName]
		public int GetOffset()
		{
			return offset;
		}

		[SpecialName]
		public void SetOffset(int value)
		{
			offset = value;
		}

		[SpecialName]
		public int GetLimit()
		{
			return limit;
		}

		[SpecialName]
		public void SetLimit(int value)
		{
			limit = value;
		}

		[SpecialName]
		public int GetPriority()
		{
			return priority;
		}

		[SpecialName]
		public void SetPriority(int value)
		{
			priority = value;
		}

		[SpecialName]
		public string GetTag()
		{
			return tag;
		}

		[SpecialName]
		public void SetTag(string value)
		{
			tag = value;
		}

		[SpecialName]
		public string GetDescription()
		{
			return description;
		}

		[SpecialName]
		public void SetDescription(string value)
		{
			description = value;
		}

		/// <summary>
		/// Takes no arguments; every field is filled in afterward through its setter.
		/// </summary>
		public Record()
		{
		}
	}
}
