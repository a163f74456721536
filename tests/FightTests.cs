using System.Linq;
using System.Text.RegularExpressions;
using EnhancedBots;
using InControl;
using UnityEngine;
using Xunit;

// Bots fight on a map: the stick's x runs against the world's z, so a bot at z = 6 walks to the human at z = -6
// with its stick to the right.
public class FightTests
{
    static Controller Body(InputDevice d) => Host.PlayerOf(d);

    [Fact]
    public void TheRouteGraphIsBuiltFromTheMapAndLogged()
    {
        Host.Duel(KeyCode.F8);
        HostScene.Box("Step", new Vector3(0, 2.5f, 0), new Vector3(2, 0.5f, 2));
        Assert.True(Host.Within(5f, () => World.NavSpots.Any(s => Mathf.Abs(s.Pos.y - 2.75f) < 0.01f)));
        Assert.Contains(Host.Log, l => Regex.IsMatch(l, @"Route graph: [1-9]\d* spots, [1-9]\d* links"));
        // Spots stand on the floor, on the platforms and on the step, and a jump links the floor to the step.
        Assert.Contains(World.NavSpots, s => Mathf.Abs(s.Pos.y - 1.25f) < 0.01f && s.Pos.z < -4f);
        int step = System.Array.FindIndex(World.NavSpots, s => Mathf.Abs(s.Pos.y - 2.75f) < 0.01f);
        Assert.Contains(World.NavEdges.SelectMany(e => e), e => e.To == step && e.Kind == Move.BigJump);
    }

    [Fact]
    public void ABotWalksTowardAnEnemyOnItsFloor()
    {
        var (_, bot) = Host.Duel(KeyCode.F8);
        Assert.True(Host.Within(1f, () => bot.LeftStick.X > 0.5f));
        Assert.Equal("approach", bot.Brain.Mode);
    }

    [Fact]
    public void ABotJumpsTowardAnEnemyOnALedge()
    {
        var (human, bot) = Host.Duel(KeyCode.F8);
        HostScene.Box("Ledge", new Vector3(0, 1, -6), new Vector3(2, 2, 5));
        Body(human).transform.position = new Vector3(0, 2, -6);
        Transform me = Body(bot).transform;
        me.position = new Vector3(0, 0, -1);
        // The host walks the bot by its stick, up to the ledge's wall.
        Assert.True(Host.Within(3f, () => bot.Action1.IsPressed,
            () => me.position = new Vector3(0, 0, Mathf.Max(-3.2f, me.position.z - bot.LeftStick.X * 3f / 60f))));
    }

    // A hard bot in the air against the ledge's wall kicks off it, out from the wall: its stick to the left.
    [Fact]
    public void AHardBotKicksOffAWallAwayFromIt()
    {
        var (human, bot) = Host.Duel(KeyCode.F9);
        HostScene.Box("Ledge", new Vector3(0, 1.5f, -9), new Vector3(2, 3, 11));
        Body(human).transform.position = new Vector3(0, 3, -12);
        Controller me = Body(bot);
        CharacterInformation info = me.GetComponent<CharacterInformation>();
        Assert.True(Host.Within(3f, () => bot.Brain.Mode == "block-punch jump" && bot.LeftStick.X < -0.5f, () =>
        {
            me.transform.position = new Vector3(0, 1, -3.3f);
            info.isGrounded = false;
            info.sinceGrounded = 0.5f;
            info.sinceWall = 0f;
            info.wallNormal = Vector3.forward;
        }));
    }

    // A ghost slab that goes 4.1 s from now: the bot walks off it onto the solid ledge beside it in time.
    [Fact]
    public void ABotLeavesAGhostPlatformBeforeItGoes()
    {
        var (human, bot) = Host.Duel(KeyCode.F8);
        HostScene.Box("Ledge", new Vector3(0, 1, -7), new Vector3(2, 2, 6));
        GameObject slab = HostScene.Box("Slab", new Vector3(0, 1.75f, 0), new Vector3(2, 0.5f, 8));
        slab.AddComponent<GhostPlatform>().onTime = 1f;
        Collider ghost = slab.GetComponent<Collider>();
        Body(human).transform.position = new Vector3(0, 2, -1);
        Transform me = Body(bot).transform;
        me.position = new Vector3(0, 2, 1);
        // The host walks the bot by its stick; past the slab's right end it drops to the floor.
        Assert.True(Host.Within(5f, () => !ghost.enabled, () =>
        {
            float z = me.position.z - bot.LeftStick.X * 6f / 60f;
            me.position = new Vector3(0, z < 4f && (z < -4f || ghost.enabled) ? 2f : 0f, z);
        }));
        Assert.True(Mathf.Abs(me.position.z) > 4f);
    }

    // With gang-up on, while a hard bot is alive the medium bot goes for the human, not for the hard bot.
    [Fact]
    public void WithGangUpOtherBotsFightTheHumanBesideAHardBot()
    {
        var (human, _) = Host.Duel(KeyCode.F9);
        Host.Key(KeyCode.F8, 1f);
        Assert.Equal(Body(human), BotManager.Bots[1].Brain.Target.C);
    }

    [Fact]
    public void ABotAimsAtAndPunchesAnEnemyInReach()
    {
        var (human, bot) = Host.Duel(KeyCode.F8);
        Body(human).transform.position = new Vector3(0, 0, 5);
        Assert.True(Host.Within(2f, () => bot.RightTrigger.IsPressed));
        Assert.Equal("melee", bot.Brain.Mode);
        Assert.True(bot.RightStick.X > 0.5f);
    }

    [Fact]
    public void ABotWithAGunAimsAndFires()
    {
        var (human, bot) = Host.Duel(KeyCode.F8);
        Body(bot).GetComponent<Fighting>().PickUpWeapon(0);
        Assert.True(Host.Within(2f, () => bot.RightTrigger.IsPressed));
        Assert.Equal("shoot", bot.Brain.Mode);
        // The barrel points at the human's side.
        Assert.True(Body(bot).GetComponent<Fighting>().weapon.transform.forward.z < -0.9f);
    }

    [Fact]
    public void AHardBotBlocksAnIncomingPunch()
    {
        var (human, bot) = Host.Duel(KeyCode.F9);
        Controller h = Body(human);
        h.transform.position = new Vector3(0, 0, 4.8f);
        Fighting f = h.GetComponent<Fighting>();
        EngineLoop.Run(0.3f);
        Assert.True(Host.Within(0.3f, () => bot.LeftTrigger.IsPressed, () =>
        {
            // The human swings toward the bot.
            HostScene.Press(human, InputControlType.RightStickLeft);
            HostScene.Press(human, InputControlType.RightTrigger);
            f.isSwinging = true;
            f.sincePunch = 0.02f;
            f.counter = 0f;
        }));
        Assert.Equal("parry swing", bot.Brain.Mode);
    }

    [Fact]
    public void AHardBotBlocksABulletAimedAtIt()
    {
        var (human, bot) = Host.Duel(KeyCode.F9);
        EngineLoop.Run(0.5f);
        GameObject bullet = new GameObject("Bullet");
        bullet.transform.position = new Vector3(0, 1.4f, 2f);
        bullet.transform.rotation = Quaternion.LookRotation(Vector3.forward);
        bullet.AddComponent<RayCastForward>().speed = 10f;
        bullet.AddComponent<ProjectileCollision>().damager = Body(human);
        Assert.False(bot.LeftTrigger.IsPressed);
        Assert.True(Host.Within(0.6f, () => bot.LeftTrigger.IsPressed, () => bullet.transform.position += new Vector3(0, 0, 8f / 60f)));
        Assert.Equal("parry shot", bot.Brain.Mode);
    }

    // Past the blade's tip it holds still, and too close for a step back in time it ducks.
    [Theory]
    [InlineData(3.1f, "hold")]
    [InlineData(2.0f, "duck")]
    public void AHardBotStepsDucksOrHoldsAgainstAnUnblockableBlade(float gap, string answer)
    {
        var (human, bot) = Host.Duel(KeyCode.F9);
        Controller h = Body(human);
        h.GetComponent<Fighting>().PickUpWeapon(1);
        h.GetComponent<Fighting>().weapon.gameObject.AddComponent<PunchForce>().unblockable = true;
        h.transform.position = new Vector3(0, 0, 6 - gap);
        EngineLoop.Run(0.5f);
        System.Func<bool> answered = answer == "hold" ? () => bot.Brain.Mode == "hold off the blade" : () => bot.LeftStick.Y < -0.5f;
        Assert.False(answered());
        Assert.True(Host.Within(0.2f, answered, () =>
        {
            HostScene.Press(human, InputControlType.RightStickLeft);
            HostScene.Press(human, InputControlType.RightTrigger);
        }));
        Assert.False(bot.LeftTrigger.IsPressed);
    }

    // A held block faces a ready gun pointed at the bot from close by; a gun still cooling down with
    // its trigger up does not count, and the block rests facing down.
    [Theory]
    [InlineData(1f, true)]
    [InlineData(0.1f, false)]
    public void AHeldBlockFacesAReadyGunAtPointBlank(float sinceShot, bool facesGun)
    {
        var (human, bot) = Host.Duel(KeyCode.F9);
        Controller h = Body(human);
        h.GetComponent<Fighting>().PickUpWeapon(0);
        h.transform.position = new Vector3(0, 0, 3);
        BlockHandler block = Body(bot).GetComponent<BlockHandler>();
        EngineLoop.Run(0.5f);
        Host.Within(0.1f, () => false, () =>
        {
            HostScene.Press(human, InputControlType.RightStickLeft);
            h.GetComponent<Fighting>().counter = sinceShot;
            block.isBlocking = true;
            block.sinceBlockStart = 0.05f;
        });
        Assert.Equal("hold parry", bot.Brain.Mode);
        Assert.True(facesGun ? bot.RightStick.X > 0.5f : bot.RightStick.Y < -0.5f, bot.RightStick.X + " " + bot.RightStick.Y + " " + bot.Brain.Mode);
    }

    // A hard bot punches at a gun held within its reach, once its punch is ready.
    [Fact]
    public void AHardBotPunchesAtAGunInReach()
    {
        var (human, bot) = Host.Duel(KeyCode.F9);
        Controller h = Body(human);
        h.GetComponent<Fighting>().PickUpWeapon(0);
        h.transform.position = new Vector3(0, 0, 5);
        HostScene.Press(human, InputControlType.RightStickRight);
        Assert.True(Host.Within(1f, () => bot.Brain.Mode == "disarm gun" && bot.RightTrigger.IsPressed), bot.Brain.Mode);
    }

    [Fact]
    public void AnUnarmedBotGoesForAWeaponPickup()
    {
        var (_, bot) = Host.Duel(KeyCode.F8);
        HostScene.Box("SwordPickup", new Vector3(0, 0.3f, 2), new Vector3(0.5f, 0.5f, 0.5f)).AddComponent<WeaponPickUp>().id = 1;
        Assert.True(Host.Within(1f, () => bot.Brain.Mode == "get Sword"));
        Assert.True(bot.LeftStick.X > 0.5f);
        // Taken, it is gone from the scan.
        Body(bot).GetComponent<Fighting>().PickUpWeapon(1);
        Object.Destroy(Object.FindObjectOfType<WeaponPickUp>().gameObject);
        Assert.True(Host.Within(1f, () => bot.Brain.Mode != "get Sword"));
    }

    [Fact]
    public void AFighterWhoseHeadIsGoneKeepsItsLastHeadPosition()
    {
        var (human, _) = Host.Duel(KeyCode.F8);
        Controller h = Body(human);
        EngineLoop.Step();
        Vector3 head = h.GetComponentInChildren<Head>().transform.position;
        Object.Destroy(h.GetComponentInChildren<Head>().gameObject);
        EngineLoop.Step();
        Assert.Equal(head, World.Get(h).HeadPos);
    }

    [Fact]
    public void ABotDoesNotWalkOntoAKillBox()
    {
        var (human, bot) = Host.Duel(KeyCode.F8);
        // Lava too wide to jump lies between the bot and the human.
        HostScene.Box("Lava", new Vector3(0, 0.1f, 0.5f), new Vector3(2, 0.4f, 11)).tag = "Kill";
        Body(human).transform.position = new Vector3(0, 0, -14);
        Body(bot).transform.position = new Vector3(0, 0, 6.6f);
        // The hazards are scanned every 0.1 s.
        EngineLoop.Run(0.2f);
        Assert.False(Host.Within(3f, () => bot.LeftStick.X > 0.2f));
    }

    [Fact]
    public void AHardBotThinksAndPressesInsideTheInputUpdate()
    {
        var (_, bot) = Host.Duel(KeyCode.F9);
        EngineLoop.Run(0.5f);
        Assert.True(TasDriver.Active);
        Assert.True(bot.Early);
        Assert.True(bot.AppliedThisTick(InputManager.CurrentTick));
        Assert.True(bot.LeftStick.X > 0.5f);
    }

    [Fact]
    public void ShotsParriedBackAndForthBetweenTwoBotsAreCountedAsARally()
    {
        Host.Fresh();
        Host.Key(KeyCode.F9, 0.1f);
        Host.Key(KeyCode.F9, 1f);
        Controller a = Host.PlayerOf(BotManager.Bots[0]), b = Host.PlayerOf(BotManager.Bots[1]);
        foreach ((Controller from, Controller at) in new[] { (b, a), (a, b) })
        {
            GameObject bullet = new GameObject("Bullet");
            Vector3 to = at.GetComponentInChildren<Torso>().transform.position;
            bullet.transform.position = to + new Vector3(0, 0, Mathf.Sign(from.transform.position.z - to.z) * 2f);
            bullet.transform.rotation = Quaternion.LookRotation(to - bullet.transform.position);
            bullet.AddComponent<RayCastForward>().speed = 60f;
            bullet.AddComponent<ProjectileCollision>().damager = from;
            EngineLoop.Run(0.1f);
            Object.Destroy(bullet);
            EngineLoop.Run(0.3f);
        }
        Assert.True(Host.Logged("showdown parry (bullet from P2)"));
        EngineLoop.Run(1.5f);
        Assert.True(Host.Logged("Rally: 2 blocks (longest"));
    }

    [Fact]
    public void ADeadlockedBotsOnlyRoundIsConceded()
    {
        Host.Fresh();
        Host.Key(KeyCode.F8, 0.1f);
        Host.Key(KeyCode.F8, 0.1f);
        // A new round begins.
        GameManager.inFight = false;
        EngineLoop.Step();
        GameManager.inFight = true;
        Assert.False(Host.Within(14f, () => Host.Logged("concedes the stalemate.")));
        Assert.True(Host.Within(10f, () => Host.Logged("concedes the stalemate.")));
        Controller p2 = Host.PlayerOf(BotManager.Bots[1]);
        // On equal health the higher slot gives way.
        Assert.True(Host.Logged(BotManager.Bots[1].Name + " [medium] concedes the stalemate."));
        Assert.True(Stalemate.Conceded(p2));
    }
}
