/*
 * Tests for OdooCashMovementsApiClient, run against a StubHttpHandler that records each request
 * and answers with canned JSON and a chosen status. The tests check three things: the outgoing
 * POST and its body, how the JSON answer is mapped into a PushCashMovementResponse, that a zero
 * amount is rejected before anything is sent, and that a failing status turns into
 * OdooHttpException.
 */
using System.Net;
using BelreVia.Application.Contracts.Api;
using BelreVia.Core.Entities;
using BelreVia.Infrastructure.Services;
using BelreVia.Tests.Support;

namespace BelreVia.Tests.Infrastructure;

public class OdooCashMovementsApiClientTests
{
    [Fact]
    public async Task Push_sends_the_movement_and_parses_the_answer()
    {
        // The answer's fields line up one-to-one, in the same order, with the positional
        // PushCashMovementResponse that the last assertion expects.
        var handler = new StubHttpHandler("""{"accepted":true,"remoteMovementId":"77","remoteMovementName":"CM/0077","syncState":"synced","message":"ok"}""");
        var client = new OdooCashMovementsApiClient(handler.CreateClient(), StubHttpHandler.Api, StubHttpHandler.Device);
        var movement = new CashMovement { Id = Guid.NewGuid(), MovementType = "cash_in", Amount = 25m, Reason = "Float" };

        var response = await client.PushCashMovementAsync(new PushCashMovementRequest("DEV-1", "Till 1", movement), "token-1");

        // Checks the path, the database header, the bearer token "token-1" passed to
        // PushCashMovementAsync, and the device query values.
        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/cash-movements/push");
        Assert.Contains("\"amount\":25", handler.LastBody);
        Assert.Contains("\"movementType\":\"cash_in\"", handler.LastBody);
        Assert.Equal(new PushCashMovementResponse(true, "77", "CM/0077", "synced", "ok"), response);
    }

    [Fact]
    public async Task Push_refuses_a_zero_amount_before_sending()
    {
        var handler = new StubHttpHandler("{}");
        var client = new OdooCashMovementsApiClient(handler.CreateClient(), StubHttpHandler.Api, StubHttpHandler.Device);

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.PushCashMovementAsync(
            new PushCashMovementRequest("DEV-1", "Till 1", new CashMovement { Amount = 0m }), "token-1"));
        // An empty request list shows that the zero amount is rejected before any HTTP call is
        // made.
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task A_failed_status_raises_OdooHttpException_with_the_body()
    {
        var handler = new StubHttpHandler("""{"message":"shift closed"}""", HttpStatusCode.Conflict);
        var client = new OdooCashMovementsApiClient(handler.CreateClient(), StubHttpHandler.Api, StubHttpHandler.Device);

        var ex = await Assert.ThrowsAsync<OdooHttpException>(() => client.PushCashMovementAsync(
            new PushCashMovementRequest("DEV-1", "Till 1", new CashMovement { Amount = 5m }), "token-1"));
        // The 409 status and the unparsed response body both travel on the exception.
        Assert.Equal(HttpStatusCode.Conflict, ex.StatusCode);
        Assert.Equal("""{"message":"shift closed"}""", ex.ResponseBody);
    }
}
