/*
 * Snapshot of a property's name and value taken once by From, so later changes to the source are
 * not seen.
 */
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing.ThreadAdapter
{
	public class ThreadProperty : IProperty
	{
		protected ThreadProperty(){}

		object _Value;
		string _Name;

		public static ThreadProperty From(IProperty property)
		{
			return new ThreadProperty{

				_Name = property.Name,
				_Value = property.Value

			};
		}

		public object Value
		{
			get {return _Value;}
		}

		public string Name
		{
			get {return _Name;}
		}
	}
}
