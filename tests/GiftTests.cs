using System.Linq;
using Host;
using Xunit;

namespace Warband.Tests;

public class GiftTests
{
    // The first player invites each other one, who accepts; the others stand 3 m from the first.
    private static World Guild(params string[] names)
    {
        World w = new World();
        foreach (string n in names) w.Join(n);
        w.Wait(1.5);
        for (int i = 1; i < names.Length; i++)
        {
            w.Do(names[i], "move", i == 2 ? "-3" : "0", i == 1 ? "3" : i == 3 ? "-3" : "0");
            w.Wait(0.1);
            UiTests.Invite(w, names[0], names[i]);
        }
        return w;
    }

    // With the bag open: hover the item, press the send key, pick the receiver in the picker.
    private static void Offer(World w, string from, string prefab, string to, int metres = 3)
    {
        w.Do(from, "hover", prefab);
        w.Do(from, "press", "P");
        w.Wait(0.1);
        Assert.StartsWith("clicked", w.Do(from, "click", to + " (" + metres + " m)"));
        w.Wait(0.3);
    }

    // The bag's contents, leaving it open or closed as it was.
    private static string Bag(World w, string name)
    {
        w.Do(name, "bag");
        return w.Do(name, "bag");
    }

    private static bool Said(World w, string name, string message) => w.Lines(name).Contains("message: " + message);

    // Job: send an item. Alice offers 5 Wood to Bob, Bob sees the prompt and accepts: the Wood
    // leaves Alice's bag and lands in Bob's.
    [Fact]
    public void SendingAnItemMovesItToTheOthersBag()
    {
        using World w = Guild("Alice", "Bob");
        w.Do("Alice", "give", "Wood", "5");
        w.Do("Alice", "bag");
        Offer(w, "Alice", "Wood", "Bob");
        Assert.Contains("Alice wants to give you 5x Wood / [Y] accept", w.Do("Bob", "screen"));
        w.Do("Bob", "press", "Y");
        w.Wait(0.5);
        Assert.DoesNotContain("Wood", Bag(w, "Alice"));
        Assert.Contains("(0, 0) 5x Wood (Wood)", Bag(w, "Bob"));
        Assert.True(Said(w, "Alice", "Bob took the Wood"));
        Assert.True(Said(w, "Bob", "Alice gave you 5x Wood"));
        Assert.DoesNotContain("Alice wants", w.Do("Bob", "screen"));
    }

    // What stops an offer on the sender's side: an equipped item opens no picker, a member beyond
    // SendItemRange gets a disabled button, and an item already offered is not offered twice.
    [Fact]
    public void OffersTheSenderRefuses()
    {
        using World w = Guild("Alice", "Bob");
        w.Do("Alice", "give", "AxeBronze");
        w.Do("Alice", "give", "Wood", "5");
        w.Do("Alice", "equip", "AxeBronze");
        w.Do("Alice", "bag");
        w.Do("Alice", "hover", "AxeBronze");
        w.Do("Alice", "press", "P");
        w.Wait(0.1);
        Assert.True(Said(w, "Alice", "Unequip the Bronze axe first"));
        Assert.DoesNotContain("Send Bronze axe", w.Do("Alice", "screen"));

        w.Do("Bob", "move", "0", "50");
        w.Wait(0.2);
        w.Do("Alice", "hover", "Wood");
        w.Do("Alice", "press", "P");
        w.Wait(0.1);
        Assert.Contains(w.Do("Alice", "screen").Split('\n'), l => l.Contains("Button \"Bob   (50 m)\"") && l.Contains("disabled"));
        w.Do("Alice", "click", "Bob (50 m)");
        w.Do("Alice", "click", "Cancel");
        w.Wait(0.3);
        Assert.DoesNotContain(w.Lines("Alice"), l => l.StartsWith("message: You offer"));
        Assert.DoesNotContain("wants to give you", w.Do("Bob", "screen"));

        w.Do("Bob", "move", "0", "3");
        w.Wait(0.2);
        Offer(w, "Alice", "Wood", "Bob");
        Offer(w, "Alice", "Wood", "Bob");
        Assert.True(Said(w, "Alice", "You offer 5x Wood to Bob"));
        Assert.True(Said(w, "Alice", "You already offered that to Bob"));
    }

    // The receiver's side: busy with another offer, declined, let pass, bag filled while the
    // prompt shows, bag full when the offer comes. The item stays with the sender each time.
    [Fact]
    public void ReceiverAnswers()
    {
        using World w = Guild("Alice", "Bob", "Carol");
        w.Do("Alice", "give", "Wood", "5");
        w.Do("Alice", "bag");
        w.Do("Carol", "give", "Stone", "3");
        w.Do("Carol", "bag");
        Offer(w, "Alice", "Wood", "Bob");
        Offer(w, "Carol", "Stone", "Bob", 4);
        Assert.True(Said(w, "Carol", "Bob is answering another offer, try again in a moment"));
        w.Do("Bob", "press", "N");
        w.Wait(0.3);
        Assert.True(Said(w, "Bob", "You declined the 5x Wood"));
        Assert.True(Said(w, "Alice", "Bob declined the Wood"));

        Offer(w, "Alice", "Wood", "Bob");
        w.Wait(31);
        Assert.True(Said(w, "Bob", "You let the offer from Alice pass"));
        Assert.True(Said(w, "Alice", "Bob didn't answer: the Wood stays with you"));

        Offer(w, "Alice", "Wood", "Bob");
        w.Do("Bob", "give", "Stone", "1600");
        w.Do("Bob", "press", "Y");
        w.Wait(0.3);
        Assert.True(Said(w, "Bob", "Your bag is full: the offer from Alice was declined"));
        Assert.True(Said(w, "Alice", "Bob's bag is full: the Wood stays with you"));

        Offer(w, "Alice", "Wood", "Bob");
        Assert.True(Said(w, "Bob", "Alice tried to send you 5x Wood, but your bag is full"));
        Assert.Equal(2, w.Lines("Alice").Count(l => l == "message: Bob's bag is full: the Wood stays with you"));
        Assert.Contains("5x Wood", Bag(w, "Alice"));
        Assert.DoesNotContain("Wood", Bag(w, "Bob"));
    }

    // On accept the sender checks again: a stack that grew, a receiver who walked off, an item
    // equipped since the offer. Nothing is sent.
    [Fact]
    public void SenderChecksAgainOnAccept()
    {
        using World w = Guild("Alice", "Bob");
        w.Do("Alice", "give", "Wood", "5");
        w.Do("Alice", "give", "AxeBronze");
        w.Do("Alice", "bag");
        Offer(w, "Alice", "Wood", "Bob");
        w.Do("Alice", "give", "Wood", "3");
        w.Do("Bob", "press", "Y");
        w.Wait(0.3);
        Assert.True(Said(w, "Alice", "Not sent: it changed since you offered it"));

        Offer(w, "Alice", "Wood", "Bob");
        w.Do("Bob", "move", "0", "60");
        w.Wait(0.2);
        w.Do("Bob", "press", "Y");
        w.Wait(0.3);
        Assert.True(Said(w, "Alice", "Not sent: Bob walked too far away"));

        w.Do("Bob", "move", "0", "3");
        w.Wait(0.2);
        Offer(w, "Alice", "AxeBronze", "Bob");
        w.Do("Alice", "equip", "AxeBronze");
        w.Do("Bob", "press", "Y");
        w.Wait(0.3);
        Assert.True(Said(w, "Alice", "Not sent: you are using it"));
        string bag = Bag(w, "Alice");
        Assert.Contains("8x Wood", bag);
        Assert.Contains("AxeBronze (Bronze axe) equipped", bag);
        Assert.Contains("0 of 32 slots used", Bag(w, "Bob"));
    }

    // After sending: a bag that filled up since accepting gets the item at the receiver's feet,
    // and a receiver who leaves before it lands makes it come back to the sender.
    [Fact]
    public void DeliveryThatCannotLandInTheBag()
    {
        using World w = Guild("Alice", "Bob", "Carol");
        w.Do("Alice", "give", "Wood", "5");
        w.Do("Alice", "give", "Resin", "7");
        w.Do("Alice", "bag");
        Offer(w, "Alice", "Wood", "Bob");
        w.Do("Bob", "press", "Y");
        w.Do("Bob", "give", "Stone", "1600");
        w.Wait(0.3);
        Assert.True(Said(w, "Bob", "Alice gave you 5x Wood (your bag was full: it's at your feet)"));
        Assert.Contains("at your feet: 5x Wood", Bag(w, "Bob"));

        Offer(w, "Alice", "Resin", "Carol");
        w.Do("Carol", "press", "Y");
        w.Do("Alice", "mouse", "0", "0");
        Assert.True(Said(w, "Alice", "Carol took the Resin"));
        w.Quit("Carol");
        Assert.Contains("0 of 32 slots used", Bag(w, "Alice"));
        w.Wait(21);
        Assert.True(Said(w, "Alice", "Carol left before getting it: the Resin is back with you"));
        Assert.Contains("7x Resin", Bag(w, "Alice"));
    }
}
