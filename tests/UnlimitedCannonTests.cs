using System.Collections;
using System.IO;
using UnityEngine;
using Xunit;
using static UnlimitedCannonv2;
using Object = UnityEngine.Object;

// One class: the engine stand-in is static state, and xunit runs classes in parallel.
public class UnlimitedCannonTests
{
	GameObject cannon;

	/// <summary>
	/// xunit builds a new instance per test, so this runs before each one: every live object is
	/// destroyed and the frame removes them, leaving only the new cannon.
	/// </summary>
	public UnlimitedCannonTests()
	{
		foreach (Object obj in Object.FindObjectsOfType(typeof(Object)))
			Object.Destroy(obj);
		StandIn.RunFrame(0);
		AddPiece.isSimulating = false;
		cannon = Block();
	}

	static GameObject Block()
	{
		GameObject block = new GameObject();
		block.AddComponent<FireController>();
		ArrowTurret turret = block.AddComponent<ArrowTurret>();
		turret.blockInfoCode = block.AddComponent<MyBlockInfo>();
		block.AddComponent<FireTag>().shootCode = turret;
		return block;
	}

	// As the mod loader does: the mod added on a new GameObject, then a frame.
	static void Load()
	{
		new GameObject().AddComponent<UnlimitedCannonv2>();
		Frame();
	}

	/// <summary>
	/// The default (-1, -1) lies above and left of any control at non-negative coordinates, so such
	/// a frame clicks nothing.
	/// </summary>
	static void Frame(float x = -1, float y = -1)
	{
		StandIn.Click(x, y);
		StandIn.RunFrame(0.1f);
	}

	static object Field(GameObject block, string name)
	{
		return pArrowTurret.GetField(name).GetValue(block.GetComponent(pArrowTurret));
	}

	static Collider Body(bool onFire)
	{
		GameObject body = new GameObject();
		body.AddComponent<FireController>().onFire = onFire;
		Collider collider = body.AddComponent<Collider>();
		collider.attachedRigidbody = body.AddComponent<Rigidbody>();
		return collider;
	}

	/// <summary>
	/// The original turret component, still held here, shoots once; the clone shoots all three
	/// times. StartCoroutine runs to the first yield at once, so no frame is needed.
	/// </summary>
	[Fact]
	public void LoadClonesACannonThatShootsEveryTime()
	{
		File.Delete("Patched.dll");
		ArrowTurret turret = cannon.GetComponent<ArrowTurret>();
		Load();
		AddPiece.isSimulating = true;
		for (int i = 0; i < 3; i++)
		{
			turret.StartCoroutine(turret.Shoot());
			turret.StartCoroutine((IEnumerator)pArrowTurret.GetMethod("Shoot").Invoke(cannon.GetComponent(pArrowTurret), null));
		}
		Assert.Equal(1, turret.shots);
		Assert.Equal(3, Field(cannon, "shots"));
		Assert.True(File.Exists("Patched.dll"));
	}

	/// <summary>
	/// The clone keeps the original's settings, the cloned fuse points at the cloned turret, and
	/// both originals are gone after the loading frame.
	/// </summary>
	[Fact]
	public void UpdateSwapsTheBlockForItsCloneWithItsSettings()
	{
		cannon.GetComponent<ArrowTurret>().boltSpeed = 1234;
		Load();
		Assert.Equal(1234f, Field(cannon, "boltSpeed"));
		Assert.Same(cannon.GetComponent(pArrowTurret), pFireTag.GetField("shootCode").GetValue(cannon.GetComponent(pFireTag)));
		Assert.InRange(cannon.GetComponent<ATProperties>().ID, 100, 9999);
		Assert.Null(cannon.GetComponent<ArrowTurret>());
		Assert.Null(cannon.GetComponent<FireTag>());
	}

	[Fact]
	public void APowerClickSetsTheCloneOnlyWhileTheBlockIsSelected()
	{
		Load();
		Frame(150, 150);
		Assert.Equal(1000f, Field(cannon, "boltSpeed"));
		cannon.GetComponent<MyBlockInfo>().selected = true;
		Frame(150, 150);
		Assert.Equal(20000f, Field(cannon, "boltSpeed"));
	}

	/// <summary>
	/// Ten frames of 0.1 s each: nothing while not simulating, then three shots in one second at
	/// the interval set by the click at (125, 175).
	/// </summary>
	[Fact]
	public void AutoFiresEveryIntervalOnlyWhileSimulating()
	{
		Load();
		cannon.GetComponent<MyBlockInfo>().selected = true;
		Frame(50, 170);
		Frame(125, 175);
		cannon.GetComponent<MyBlockInfo>().selected = false;
		for (int i = 0; i < 10; i++)
			Frame();
		Assert.Equal(0, Field(cannon, "shots"));
		AddPiece.isSimulating = true;
		for (int i = 0; i < 10; i++)
			Frame();
		Assert.Equal(3, Field(cannon, "shots"));
	}

	/// <summary>
	/// A collider with no rigidbody and a body not on fire light nothing. The Frame between the two
	/// burning bodies flushes any pending Destroy, and the fuse still fires the second time.
	/// </summary>
	[Fact]
	public void OnlyABodyOnFireLightsTheFuseAndItDoesEveryTime()
	{
		Load();
		AddPiece.isSimulating = true;
		cannon.SendMessage("OnTriggerEnter", new GameObject().AddComponent<Collider>());
		cannon.SendMessage("OnTriggerEnter", Body(false));
		Assert.Equal(0, Field(cannon, "shots"));
		cannon.SendMessage("OnTriggerEnter", Body(true));
		Frame();
		cannon.SendMessage("OnTriggerEnter", Body(true));
		Assert.Equal(2, Field(cannon, "shots"));
	}

	/// <summary>
	/// Four fuses exist after loading, on both turret blocks and both shrapnel blocks; lighting one
	/// fires its own cannon only.
	/// </summary>
	[Fact]
	public void EachFuseFiresOnlyItsOwnCannon()
	{
		GameObject other = Block();
		foreach (GameObject block in new[] { new GameObject(), new GameObject() })
			(block.AddComponent<FireTag>().shrapnelCannonCode = block.AddComponent<ShrapnelCannon>()).blockInfoCode = block.AddComponent<MyBlockInfo>();
		Load();
		Assert.Equal(4, Object.FindObjectsOfType(pFireTag).Length);
		AddPiece.isSimulating = true;
		cannon.SendMessage("OnTriggerEnter", Body(true));
		Assert.Equal(1, Field(cannon, "shots"));
		Assert.Equal(0, Field(other, "shots"));
	}
}
