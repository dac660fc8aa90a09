/*
 * The message layer over the engine's in-process server and client: the game hosts (`host 0`),
 * which connects and starts the host's own client, a client request goes out through UcaClient,
 * the host's request handler answers and the reply reaches the client on the following frames.
 * Then the rules it rests on: a repeated request gets the stored reply, and the client takes
 * match state only from a host of its protocol and never moves back to an older phase.
 */
using UltimateCombatArena.Example;
using UltimateCombatArena.Networking;
using UnityEngine.Networking;
using Xunit;

namespace UltimateCombatArena.Tests.Plugin;

[Collection("Game")]
public class MessageLayerTests
{
    public MessageLayerTests(GameFixture game)
    {
        if (ClientScene.readyConnection == null)
        {
            game.Submit("host 0");
        }
    }

    [Fact]
    public void AClientRequestIsAnsweredByTheHostAndTheReplyReachesTheClient()
    {
        List<RequestReplyMessage> replies = Listen(() =>
        {
            long id = UcaClient.Send(ClientRequestType.Ping, "hello");
            Assert.True(id > 0);
            return id;
        });
        RequestReplyMessage reply = Assert.Single(replies);
        Assert.False(reply.Accepted);
        Assert.Equal("No match is running.", reply.Info);
    }

    [Fact]
    public void ARepeatedRequestGetsTheStoredReplyWithoutAskingTheHandlerAgain()
    {
        int asked = 0;
        UcaServerRequests.Handler = (conn, request) =>
        {
            asked++;
            return new RequestReplyMessage { RequestId = -5, Accepted = true, Info = "took " + request.Payload };
        };
        try
        {
            List<RequestReplyMessage> replies = Listen(() =>
            {
                foreach (string payload in new[] { "first", "second" })
                {
                    ClientScene.readyConnection.Send(UcaMsg.ClientRequest, new ClientRequestMessage
                    {
                        Type = (byte)ClientRequestType.BuyChest, RequestId = 900_001, Payload = payload,
                    });
                }
                return 900_001;
            });
            Assert.Equal(1, asked);
            Assert.Equal(2, replies.Count);
            Assert.All(replies, r => Assert.Equal("took first", r.Info));
        }
        finally
        {
            UcaServerRequests.Handler = null;
            UcaServerRequests.Reset();
        }
    }

    [Fact]
    public void TheClientTakesMatchStateOnlyFromItsProtocolAndNeverMovesBack()
    {
        try
        {
            string log = GameFixture.Capture(() =>
            {
                foreach ((int protocol, int serial, int round) in new[] { (13, 9, 9), (14, 5, 2), (14, 4, 1) })
                {
                    NetworkServer.SendToAll(UcaMsg.MatchState, new MatchStateMessage
                    {
                        Protocol = protocol, PhaseSerial = serial, Round = round, Phase = 2,
                    });
                }
                GameHost.RunFrames(2);
            });
            Assert.Contains("Host uses protocol 13, this client 14. Versions must match.", log);
            Assert.True(ClientMatchState.HasState);
            Assert.Equal(5, ClientMatchState.PhaseSerial);
            Assert.Equal(2, ClientMatchState.Round);
        }
        finally
        {
            ClientMatchState.Reset();
        }
    }

    /// <summary>The replies that reach the client for the id <paramref name="send"/> returns, by the second frame and not before.</summary>
    private static List<RequestReplyMessage> Listen(Func<long> send)
    {
        var replies = new List<RequestReplyMessage>();
        long id = 0;
        Action<RequestReplyMessage> take = reply =>
        {
            if (reply.RequestId == id)
            {
                replies.Add(reply);
            }
        };
        UcaClient.ReplyReceived += take;
        try
        {
            id = send();
            Assert.Empty(replies);
            GameHost.RunFrames(2);
        }
        finally
        {
            UcaClient.ReplyReceived -= take;
        }
        return replies;
    }
}
