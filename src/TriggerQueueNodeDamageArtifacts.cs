namespace BrisaTec.Ccg
{
	/// <summary>
	/// Deals damage to the artifacts of the player in context.STarget.
	/// </summary>
	public class TriggerQueueNodeDamageArtifacts : TriggerQueueNode
	{
		public int Damage { get; private set; }

		public TriggerQueueNodeDamageArtifacts(SActivationContext context, int damage) : base(Type.DamageArtifacts, context)
		{
			Damage = damage;
		}

		public override string ToString()
		{
			return string.Format("TriggerQueueNodeDamageArtifacts(damage={0}; actor={1}; target={2})", Damage, context.sactor, context.STarget);
		}
	}
}
