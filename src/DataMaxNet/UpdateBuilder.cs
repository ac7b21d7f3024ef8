namespace DataMaxNet
{
	/// <summary>
	/// The assignments of an UPDATE, like A=1, B='x'.
	/// </summary>
	internal sealed class UpdateBuilder : ColumnBuilder
	{
		public override string ToString()
		{
			string[] set = new string[_names.Count];
			for (int i = 0; i < set.Length; i++)
				set[i] = _names[i] + "=" + _values[i];
			return string.Join(", ", set);
		}
	}
}
