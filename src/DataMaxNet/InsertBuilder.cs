namespace DataMaxNet
{
	/// <summary>
	/// The column list and the values of an INSERT: Names like (A, B), Values like (1, 'x').
	/// </summary>
	internal sealed class InsertBuilder : ColumnBuilder
	{
		public string Names
		{
			get { return "(" + string.Join(", ", _names) + ")"; }
		}

		public string Values
		{
			get { return "(" + string.Join(", ", _values) + ")"; }
		}
	}
}
