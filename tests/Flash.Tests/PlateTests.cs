/*
 * Tests plate storage, the plate ownership rule and the barcode tracker against the shared host.
 * The host-based tests first put a plate into the store through the update notifier (LoadPlate)
 * and set the logged-in user's name and permission (SetUser). They then resolve the permission
 * service or run the ownership attribute inside a fresh scope. The attribute test builds its
 * ActionExecutingContext by hand, pointing the descriptor at the static Edit method, whose
 * parameter carries [OwnershipSource]. The tracker test stands in for modules with Fake, a
 * DispatchProxy that answers only the members it is given.
 */
using System.Reflection;
using System.Security.Claims;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.LoggedUser.Abstractions;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Modules;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.DataModel.Plates;
using Flash.DataModel.Suite;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.LowLevel.PlateOwnership.Abstractions;
using Flash.Storages.Entities;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Storages.PlateStore.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Talbetra.Flash.Common.Logger;
using OkResult = Flash.Features.LowLevel.PlateOwnership.Abstractions.OkResult;
using UnauthorizedResult = Flash.Features.LowLevel.PlateOwnership.Abstractions.UnauthorizedResult;

namespace Flash.Tests;

/// <summary>
/// xUnit runs the classes of one collection one after another, sharing a single FlashHost fixture,
/// so each plate and user set here stays in that host for later tests.
/// </summary>
[Collection(FlashHostCollection.Name)]
public class PlateTests
{
    private readonly FlashHost _host;

    public PlateTests(FlashHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task PlateStoreKeepsThePlateInfoOfEachDrawerSlot()
    {
        var notifier = _host.App.Services.GetRequiredService<IFlashPlateUpdateNotifier>();
        var repository = _host.App.Services.GetRequiredService<IFlashPlateInfoRepository>();

        // The plate goes to drawer 5, slot 1; lookups by barcode, by Uuid and by drawer id all
        // find it.
        await notifier.NotifyUpdatePlateAt(5, 1, new FlashPlateInfo { Barcode = "STORE-1", Uuid = "u-store-1" });
        Assert.Equal("u-store-1", repository.GetPlateInfoByBarcode("STORE-1").Uuid);
        Assert.Equal("STORE-1", repository.GetPlateInfoByUuid("u-store-1").Barcode);
        Assert.Equal("STORE-1", Assert.Single(repository.GetPlatesByDrawerId(5)).Barcode);

        // An update that names only the barcode changes the plate in the slot where that barcode
        // lies; reading slot (5, 1) back shows the new Name.
        await notifier.NotifyUpdatePlateByBarcode("STORE-1", new FlashPlateInfo { Barcode = "STORE-1", Name = "edited" });
        Assert.Equal("edited", repository.GetPlateInfoByLocalization(5, 1).Name);

        // Once the slot is cleared, a lookup by barcode gives null rather than throwing.
        await notifier.NotifyClearPlateAt(5, 1);
        Assert.Null(repository.GetPlateInfoByBarcode("STORE-1"));
    }

    /// <summary>
    /// The required permission is always QLAbortSelf. QLAbortAll lets the non-owner bob pass, while
    /// QLAbortSelf lets only alice, the plate's owner, pass.
    /// </summary>
    [Theory]
    [InlineData(NorvoLioPermission.QLAbortAll, "bob", typeof(OkResult))]
    [InlineData(NorvoLioPermission.QLAbortSelf, "alice", typeof(OkResult))]
    [InlineData(NorvoLioPermission.QLAbortSelf, "bob", typeof(UnauthorizedResult))]
    public async Task OwnershipRuleLetsTheEscalatedPermissionOrTheOwnerPass(NorvoLioPermission held, string user, Type expected)
    {
        // Drawer 6, slot 0 holds OWNED-1 with alice as its sole owner.
        await LoadPlate(6, 0, "OWNED-1", "alice");
        using var scope = _host.App.Services.CreateScope();
        SetUser(user, held);

        // Only the barcode is passed in; the owners come from the stored plate, which is why an
        // unloaded barcode gives PlateNotFound.
        var result = scope.ServiceProvider.GetRequiredService<IPlatePermissionInfoService>()
            .UserHasPermissionToPlate(new FlashPlateInfo { Barcode = "OWNED-1" }, NorvoLioPermission.QLAbortSelf);

        Assert.IsType(expected, result);
    }

    [Fact]
    public void OwnershipRuleAnswersPlateNotFoundForAPlateThatIsNotLoaded()
    {
        using var scope = _host.App.Services.CreateScope();

        var result = scope.ServiceProvider.GetRequiredService<IPlatePermissionInfoService>()
            .UserHasPermissionToPlate(new FlashPlateInfo { Barcode = "NOT-LOADED" }, NorvoLioPermission.QLAbortSelf);

        Assert.IsType<PlateNotFound>(result);
    }

    [Theory]
    [InlineData("alice", true)]
    [InlineData("bob", false)]
    public async Task OwnershipAttributeForbidsAnEditByAUserWhoDoesNotOwnThePlate(string user, bool passes)
    {
        await LoadPlate(6, 1, "OWNED-2", "alice");
        using var scope = _host.App.Services.CreateScope();
        SetUser(user, NorvoLioPermission.RW_EDIT_PLATE_INFO);
        // The descriptor's MethodInfo is Edit, found through the non-public and static binding
        // flags. The action argument is keyed "plate", the name of Edit's parameter.
        var descriptor = new ControllerActionDescriptor { MethodInfo = typeof(PlateTests).GetMethod(nameof(Edit), BindingFlags.NonPublic | BindingFlags.Static) };
        var context = new ActionExecutingContext(
            new ActionContext(new DefaultHttpContext { RequestServices = scope.ServiceProvider }, new RouteData(), descriptor),
            new List<IFilterMetadata>(), new Dictionary<string, object> { ["plate"] = new FlashPlateInfo { Barcode = "OWNED-2" } }, null);
        // Records whether the attribute called the next delegate, that is, whether the action
        // would have run.
        var executed = false;

        // The next delegate returns a null ActionExecutedContext; the test only needs to know it
        // was called.
        await new OwnershipAuthorizationAttribute { Permission = NorvoLioPermission.RW_EDIT_PLATE_INFO }
            .OnActionExecutionAsync(context, () => { executed = true; return Task.FromResult<ActionExecutedContext>(null); });

        Assert.Equal(passes, executed);
        // A refused user gets a ForbidResult in context.Result and the delegate is never called;
        // the owner gets neither.
        Assert.Equal(passes, context.Result is not ForbidResult);
    }

    [Fact]
    public void BarcodesTrackerKnowsWhichBarcodeIsWhere()
    {
        // Each fake answers only the getters named here (property getters are the methods
        // "get_X"). Both fakes have ID 0; drawer id 0 in SetPlateBarcodeAt is this drawer.
        var drawer = Fake.Of<IModule>(("get_ModuleType", ModuleType.Drawer), ("get_ID", 0), ("get_Name", "Drawer1"));
        var cycler = Fake.Of<IModule>(("get_ModuleType", ModuleType.Thermocycler), ("get_ID", 0), ("get_Name", "Cycler1"));
        var tracker = new BarcodesTracker(new[] { drawer, cycler });

        // Puts the barcode in drawer 0, slot 2, which SearchBarcodeInDrawer then reports along
        // with the drawer module.
        tracker.SetPlateBarcodeAt(0, 2, "TRACK-1");
        var position = tracker.SearchBarcodeInDrawer("TRACK-1");
        Assert.Same(drawer, position.Module);
        Assert.Equal(2, position.DrawerSlot);
        Assert.True(tracker.IsPlateInDrawer("TRACK-1"));

        var plate = new PlateInfo("TRACK-1", null, null, position);
        // Once it is reported in the thermocycler, the plate no longer counts as in the drawer.
        tracker.ReportPlatePosition("Cycler1", plate);
        Assert.True(tracker.IsPlateInTcModule("TRACK-1"));
        Assert.False(tracker.IsPlateInDrawer("TRACK-1"));

        // "Hand" is no module of the tracker, yet reporting it there still empties Cycler1 and
        // makes "Hand" the module holding the barcode.
        tracker.ReportPlatePosition("Hand", plate);
        Assert.Null(tracker.GetPlateInfo("Cycler1"));
        Assert.Equal("Hand", tracker.GetModuleWithPlate("TRACK-1"));

        // After the plate leaves its module, it counts as in the drawer again.
        tracker.PlateLeftModule("TRACK-1");
        Assert.True(tracker.IsPlateInDrawer("TRACK-1"));
    }

    /// <summary>
    /// Never called: it exists only so that its parameter's [OwnershipSource] can be found through
    /// the descriptor.
    /// </summary>
    private static void Edit([OwnershipSource] FlashPlateInfo plate)
    {
    }

    private async Task LoadPlate(int drawerId, int slot, string barcode, string owner)
    {
        // The owner name is passed as both arguments of PlateOwner.
        var plate = new FlashPlateInfo { Barcode = barcode, PlateOwners = { new PlateOwner(owner, owner) } };
        await _host.App.Services.GetRequiredService<IFlashPlateUpdateNotifier>().NotifyUpdatePlateAt(drawerId, slot, plate);
    }

    private void SetUser(string name, NorvoLioPermission permission)
    {
        // A non-null authentication type ("test") makes the identity authenticated. The role claim
        // carries the permission's enum name.
        var identity = new ClaimsIdentity(new[] { new Claim("user_name", name), new Claim("role", permission.ToString()) }, "test");
        _host.App.Services.GetRequiredService<ILoggedUserService>().SetUser(identity);
    }

    /// <summary>
    /// An interface implementation answering the named members with the given values (or functions of the arguments).
    /// </summary>
    public class Fake : DispatchProxy
    {
        /// <summary>
        /// Maps a member name to its answer: either a fixed value or a Func&lt;object[], object&gt;
        /// of the call's arguments.
        /// </summary>
        private Dictionary<string, object> _members;

        public static T Of<T>(params (string Member, object Value)[] members)
        {
            // DispatchProxy.Create gives a T that is implemented by Fake, so the cast through
            // object reaches the proxy to set its members. A repeated member name makes
            // ToDictionary throw.
            var fake = DispatchProxy.Create<T, Fake>();
            ((Fake)(object)fake)._members = members.ToDictionary(m => m.Member, m => m.Value);
            return fake;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            if (_members.TryGetValue(targetMethod.Name, out var value))
            {
                // Functions are called with the call's arguments; any other value is returned as
                // it is.
                return value is Func<object[], object> answer ? answer(args) : value;
            }

            // An unnamed member returns the default of a value type (0, false) and null for
            // reference types and void.
            return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void)
                ? Activator.CreateInstance(targetMethod.ReturnType)
                : null;
        }
    }
}
