namespace SelroLia.Activation
{
	// Тип ключа, который ищется при запуске
	public enum SearchOptionsKeyType
	{
		NotSet = 0,
		Auto,
		Hasp,
		/// <summary>
		/// NotSet is zero, so a field of this type that is never assigned reads as NotSet.
		/// </summary>
		Guardant
	}
}
