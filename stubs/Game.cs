// Stand-in for the game's blocks, which are not here: a shot is counted, not spawned. The mod
// cuts fixed runs out of Fire and Light, where the one-shot checks stand.
using System.Collections;
using UnityEngine;

public class AddPiece
{
	public static bool isSimulating;
}

public class MyBlockInfo : MonoBehaviour
{
	public bool selected;
}

public class FireController : MonoBehaviour
{
	public bool onFire;
}

public class ArrowTurret : MonoBehaviour
{
	public MyBlockInfo blockInfoCode;
	public float knockbackSpeed = 500, boltSpeed = 1000;
	public bool hasShot;
	public int shots;

	public class Gun
	{
		public class Barrel
		{
			public static void Fire(ArrowTurret turret)
			{
				if (!AddPiece.isSimulating)
					return;
				if (turret.blockInfoCode == null)
					return;
				// Instructions 7 to 10: a turret shoots once.
				if (turret.hasShot)
					return;
				turret.hasShot = true;
				turret.shots++;
			}
		}
	}

	public IEnumerator Shoot()
	{
		Gun.Barrel.Fire(this);
		yield break;
	}
}

public class ShrapnelCannon : MonoBehaviour
{
	public MyBlockInfo blockInfoCode;
	public float knockbackSpeed = 500;
	public bool hasShot;
	public int shots;

	public class Gun
	{
		public class Barrel
		{
			public static void Fire(ShrapnelCannon cannon)
			{
				if (!AddPiece.isSimulating)
					return;
				if (cannon.blockInfoCode == null)
					return;
				// Instructions 7 to 10: a cannon shoots once.
				if (cannon.hasShot)
					return;
				cannon.hasShot = true;
				cannon.shots++;
			}
		}
	}

	public IEnumerator Shoot()
	{
		Gun.Barrel.Fire(this);
		yield break;
	}
}

public class FireTag : MonoBehaviour
{
	public ArrowTurret shootCode;
	public ShrapnelCannon shrapnelCannonCode;

	public class Fuse
	{
		public class Burn
		{
			public static void Light(FireTag tag)
			{
				if (!AddPiece.isSimulating)
					return;
				if ((tag.shootCode == null) == (tag.shrapnelCannonCode == null))
					return;
				if (tag.shootCode != null && tag.shootCode.blockInfoCode == null || tag.shrapnelCannonCode != null && tag.shrapnelCannonCode.blockInfoCode == null)
					return;
				// Instructions 28 to 31: a burnt-out fuse lights no more.
				if (tag.GetComponent<FireController>() == null)
					return;
				tag.GetComponent<FireController>().onFire = true;
				if (tag.shootCode != null)
					tag.shootCode.StartCoroutine(tag.shootCode.Shoot());
				if (tag.shrapnelCannonCode != null)
					tag.shrapnelCannonCode.StartCoroutine(tag.shrapnelCannonCode.Shoot());
				// Instructions 54 to 57: the fuse burns out.
				Object.Destroy(tag.gameObject.GetComponent<FireController>());
			}
		}
	}

	public void Ignite()
	{
		Fuse.Burn.Light(this);
	}
}
