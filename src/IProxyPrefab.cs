namespace BrisaTec.Ccg
{
	public interface IProxyPrefab
	{
		bool IsInstantiated { get; }

		/// <summary>
		/// Creates the instance if possible; true when one exists afterwards.
		/// </summary>
		bool CreateProxyInstance();

		UnityEngine.Component ProxyInstance { get; }
	}
}
