/*
 * Manages server user records. It refreshes user names and emails from Active Directory by
 * security id and resolves usernames that several users share, writing changes through the user
 * database. It also creates users, giving the first user on the server the FullAdmin role and
 * linking later users to the first team's first member. When settings ask for it, a new user also
 * gets default annual leave, which is requested under a context scope built for that user. All
 * reads and writes go to injected databases and services; the only state held here is the
 * dependencies and a keyed async lock.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Servers;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Utils;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;


namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	private readonly IUserDatabase _userDatabase;
	private readonly ServerRoleDatabase _serverRoleDatabase;
	private readonly TeamDatabase _teamDatabase;
	private readonly LeaveService _leaveService;
	private readonly LeaveTypeDatabase _leaveTypeDatabase;
	private readonly IWindowsUserFinder _windowsUserFinder;
	private readonly ITimelineService _timelineService;
	private readonly PasswordHasher _passwordHasher;
	private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ILogger<UserService> _logger;
	private readonly TokenGenerator _tokenGenerator;
	private readonly IUserContextScopeFactory _userContextScopeFactory;
	private readonly IMultitenancySettings _multitenancySettings;
	private readonly NotificationService _notificationService;
	private readonly TagCombinationListDatabase _tagCombinationListDatabase;
	private readonly AnnualLeaveDatabase _annualLeaveDatabase;
	private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
	private readonly TimeProvider _timeProvider;
	private readonly LicenseResolver _licenseReader;

	public bool CanEditUsers => true;

	/// <summary>
	/// Keyed async lock owned by this instance, created with locking enabled.
	/// </summary>
	private readonly AsyncLockWithKey _getOrCreateUserLock = new(useLock: true);

	public UserService(IUserDatabase userDatabase, ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase, LeaveService leaveService, LeaveTypeDatabase leaveTypeDatabase,
		IWindowsUserFinder windowsUserFinder, ITimelineService timelineService, PasswordHasher passwordHasher, ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
		GlobalAppSettings globalAppSettings, ILogger<UserService> logger, TokenGenerator tokenGenerator, IUserContextScopeFactory userContextScopeFactory,
		IMultitenancySettings multitenancySettings, NotificationService notificationService, IServiceProvider serviceProvider, TagCombinationListDatabase tagCombinationListDatabase,
		AnnualLeaveDatabase annualLeaveDatabase,
		AssignmentUpdaterFactory assignmentUpdaterFactory, TimeProvider timeProvider)
	{
		_userDatabase = userDatabase;
		_serverRoleDatabase = serverRoleDatabase;
		_teamDatabase = teamDatabase;
		_leaveService = leaveService;
		_leaveTypeDatabase = leaveTypeDatabase;
		_windowsUserFinder = windowsUserFinder;
		_timelineService = timelineService;
		_passwordHasher = passwordHasher;
		_screenshotsDiagnosticsService = screenshotsDiagnosticsService;
		_globalAppSettings = globalAppSettings;
		_logger = logger;
		_tokenGenerator = tokenGenerator;
		_userContextScopeFactory = userContextScopeFactory;
		_multitenancySettings = multitenancySettings;
		_notificationService = notificationService;
		_tagCombinationListDatabase = tagCombinationListDatabase;
		_annualLeaveDatabase = annualLeaveDatabase;
		_assignmentUpdaterFactory = assignmentUpdaterFactory;
		_timeProvider = timeProvider;
		// Both of these are resolved from the service provider at construction, so
		// GetRequiredService throws at that point if either type is not registered.
		_licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
		_storage = serviceProvider.GetRequiredService<Oblatix.ManicTime.Shared.StartupServices.StorageConfigurationStartupService>();
	}
	
	[SupportedOSPlatform("windows")]
	public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		foreach (var user in users)
		{
			// The user's UserKey is used as the Windows security id. Users with no match are
			// logged and left unchanged.
			var userPrincipal = _windowsUserFinder.FindBySecurityId(user.UserKey);
			if (userPrincipal == null)
			{
				var displayName = user.WindowsAccount ?? user.Username;
				_logger.LogWarning("Failed to get AD info on {UserDisplayName}: User with SID={SID} not found in Active Directory.", displayName, user.UserKey);
				continue;
			}

			// Names and email are trimmed, but the username is taken as AD returns it.
			var username         = userPrincipal.GetUsername();
			var accountName      = userPrincipal.GetFullAccountName();
			var firstName        = userPrincipal.GetFirstName()?.Trim();
			var lastName         = userPrincipal.GetLastName()?.Trim();
			var email            = userPrincipal.GetEmail()?.Trim();
			
			// This single entry replaces the user's whole Usernames list, so any earlier saved
			// entries are dropped on save.
			var manicTimeUsername = new SavedManicTimeUsername
				{
					Value = username,
					Kind = ManicTimeUsernameKindCode.Normal,
					IsNewRenameUsername = false
				};
			
			// A changed account name wins over a changed username, so at most one of them becomes
			// the rename request.
			if (accountName != null && accountName != user.WindowsAccount)
			{
				manicTimeUsername.RenameUsername = accountName;
			}  else if (username != null && username != user.Username)
			{
				manicTimeUsername.RenameUsername = username;
			}
			
			var manicTimeUsernames = new List<SavedManicTimeUsername> { manicTimeUsername };
			
			// A display-name rename is requested only when neither account name nor username
			// changed but first name, last name or email did.
			if (manicTimeUsername.RenameUsername is null && (firstName != user.FirstName || lastName != user.LastName || email != user.Email))
			{
				// Builds the first name plus the last name's initial: "First" and "Last" give
				// "First L". A null last name leaves a trailing space, and a null first name falls
				// back to the AD username.
				manicTimeUsername.RenameUsername = firstName != null
					? $"{firstName} {lastName?.Substring(0, Math.Min(1, lastName.Length)) ?? ""}"
					: username;
			}
			
			// A null AD value keeps the stored value instead of clearing it.
			var updatedUser = user with
			{
				FirstName = firstName ?? user.FirstName,
				LastName  = lastName ?? user.LastName,
				Email     = email ?? user.Email,
				Usernames = manicTimeUsernames.ToArray(),
			};
			
			var isUnchanged = user.WindowsAccount == updatedUser.WindowsAccount &&
				user.FirstName          == updatedUser.FirstName &&
				user.LastName           == updatedUser.LastName &&
				user.Email              == updatedUser.Email &&
				user.Username           == updatedUser.Username &&
				user.Usernames.SequenceEqual(updatedUser.Usernames);
			
			// Only changed users are saved. SequenceEqual compares the username entries pairwise
			// using the element type's equality.
			if (!isUnchanged)
			{
				await _userDatabase.SaveAsync(updatedUser, cancellationToken);
			}	
		}
	}
	
	[SupportedOSPlatform("windows")]
	public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
	{
		var allUsers             = await _userDatabase.GetAllUsersAsync(cancellationToken);
		// Only usernames held by more than one user are kept, mapped to all users sharing them.
		var duplicateUsers = allUsers.GroupBy(user => user.Username).Where(group => group.Count() > 1).ToDictionary(group => group.Key, group => group.ToArray());
		
		foreach (var (duplicateUsername, usersWithDuplicateUsername) in duplicateUsers)
		{
			foreach (var user in usersWithDuplicateUsername)
			{
				// First pass: bring each duplicate user's username in line with AD where AD knows
				// a different name. If the lookup fails, the stored name is kept.
				var userPrincipal = _windowsUserFinder.FindBySecurityId(user.UserKey);
				string? latestUsername;
				if (userPrincipal != null)
				{
					latestUsername = userPrincipal.GetUsername()?.Trim();
				}
				else
				{
					_logger.LogWarning("Failed to get latest username from AD for user {Username} with SID={SID}.", user.Username, user.UserKey);
					latestUsername = user.Username;
				}

				// Userinfo is up to date and there is no duplicated username now
				if (user.Username == latestUsername)
				{
					continue;
				}
				
				// Userinfo is not up to date and the new username is different than SID owner username
				if (usersWithDuplicateUsername.All(user => user.Username != latestUsername))
				{
					var tempUserInfo = user with
					{
						Username = latestUsername,
						Usernames = [
							new()
							{
								Value               = latestUsername,
								Kind                = ManicTimeUsernameKindCode.Normal,
								IsNewRenameUsername = false,
							},
						],
					};
					await _userDatabase.SaveAsync(tempUserInfo, cancellationToken);
				}
			}

			// All users use latest AD username, however, duplicated username detection does not take
			// Renamed username into account. Need to pick one and rename other.
			var usersWithRequestedUsername = (await _userDatabase.GetAllUsersAsync(cancellationToken))
				.Where(user => user.Username == duplicateUsername || user.Usernames.Any(savedName => savedName.RenameUsername == duplicateUsername))
				.ToArray();

			if (usersWithRequestedUsername.Length == 0)
			{
				continue;
			}
			
			// The first user in database order keeps the name, and every other match is changed
			// below.
			var userWhoKeepsDuplicatedUsername = usersWithRequestedUsername[0];

			foreach (var serverUser in usersWithRequestedUsername.Where(user => user.UserId != userWhoKeepsDuplicatedUsername.UserId))
			{
				ServerUser updatedUser;
				
				// 1 person has renamed self to other person existing username, but username does not exist in AD
				var savedUsernameWithRenamedDuplicateUsername = serverUser.Usernames.FirstOrDefault(savedName => savedName.RenameUsername == duplicateUsername);
				// If the clash comes from a rename request, only that saved entry is removed, so
				// the user keeps their current name.
				if (savedUsernameWithRenamedDuplicateUsername != null)
				{
					updatedUser = serverUser with
					{
						Usernames = serverUser.Usernames
							.Where(username => username != savedUsernameWithRenamedDuplicateUsername)
							.ToArray(),
					};
				}
				else
				{
					// 1 person has duplicated username from AD. Rename.
					var userIdString   = serverUser.UserId.ToString();
					// For example, username "jdoe" and UserId 42 give "jdoe (42)". The id suffix
					// keeps the name unique.
					var newUsername    = duplicateUsername + " (" + userIdString + ")";
					var savedUsernames = serverUser.Usernames.ToArray();
					// Reuses the first Normal entry, or builds one from the current username if
					// none exists.
					var savedUsername = savedUsernames.FirstOrDefault(username => username.Kind == ManicTimeUsernameKindCode.Normal) ??
						new SavedManicTimeUsername
						{
							RenameUsername = newUsername,
							Kind = ManicTimeUsernameKindCode.Normal,
							IsNewRenameUsername = false,
							Value = serverUser.Username,
						};

					// All Normal entries are removed here, so the result holds one Normal entry
					// first, carrying the new rename, followed by the non-Normal entries.
					savedUsernames = savedUsernames.Where(username => username.Kind != ManicTimeUsernameKindCode.Normal).ToArray();
					
					updatedUser = serverUser with
					{
						Usernames = [
							savedUsername with
							{
								RenameUsername = newUsername,
							},
							..savedUsernames,
						],
					};
				}
				
				await _userDatabase.SaveAsync(updatedUser, cancellationToken);
			}
		}
	}

	public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
	{
		// Personal-account roles are initialized only in PersonalAccounts mode with personal web
		// access enabled.
		var initializePersonalAccountRoles = _multitenancySettings.ApplicationMode == ApplicationMode.PersonalAccounts && _globalAppSettings.WebAccess.IsPersonalAccessEnabled;

		// Users and teams are read before creation, so an empty list means the new user is the
		// first on the server.
		var existingUsers      = await _userDatabase.GetAllUsersAsync(cancellationToken);
		// The primary team is simply the first team returned. With no teams, both the team id and
		// the member list stay null.
		var primaryTeam        = (await _teamDatabase.GetAllAsync()).FirstOrDefault();
		var primaryTeamId      = primaryTeam?.Id;
		var primaryTeamMembers = primaryTeamId != null ? await _teamDatabase.GetTeamMembersAsync(primaryTeamId, cancellationToken) : null;

		// A fresh token is Base32-encoded and stored with the new user as its verification token.
		var verificationToken = Base32.ConvertToString(_tokenGenerator.GenerateToken());

		var result = await _userDatabase.CreateAsync(manicTimeUser, primaryTeamId, verificationToken, initializePersonalAccountRoles, cancellationToken);
		// The first user becomes FullAdmin and skips the team, leave and timeline calls in the
		// else branch.
		if (existingUsers.None())
		{
			await _serverRoleDatabase.AddUserToRoleAsync(ServerRoleId.FullAdmin.ToRoleId(), result.UserId, cancellationToken);
		}
		else if (primaryTeamMembers != null && primaryTeamMembers.Any())
		{
			// The first member of the primary team is passed with the new user to the leave
			// service and then to the timeline service.
			await _leaveService.AddToTeamAsync(primaryTeamMembers[0].UserId, result.UserId, cancellationToken);
			await _timelineService.OnUsersChangedAsync(AdHocSignalRClient.Instance,primaryTeamMembers[0].UserId, result.UserId, cancellationToken);
		}

		// Default leave is assigned only when no annual leave record exists yet for the new user.
		if (await _annualLeaveDatabase.GetAsync(result.UserId, cancellationToken) == null)
		{
			// The leave requests below run inside a scope created from the new user's id.
			var requestOriginatingUserConnectionContextScope = _userContextScopeFactory.CreateScopeFromConnection(result.UserId);

			// The year comes from the injected TimeProvider's local time, which keeps it
			// controllable in tests.
			var currentYear = _timeProvider.GetLocalNow().Year;
			var leaveSettings =  await _globalAppSettings.Leave.GetOrDefaultAsync(cancellationToken);
			if (leaveSettings.AutoAssignAnnualLeaveOnUserCreate)
			{
				// Skipped silently when no annual leave type is defined.
				if (await _leaveTypeDatabase.GetAnnualAsync() is { Id: var annualLeaveTypeId })
				{
					var getSingleUserAnnualLeaveRequest = new GetSingleUserAnnualLeaveRequest()
					{
						Year       = currentYear,
						UserId     = result.UserId,
						LeaveTypes = [annualLeaveTypeId],
					};
					await requestOriginatingUserConnectionContextScope.RunRequestAsync($@"{nameof(UserService)}.{nameof(CreateUserAsync)}", cancellationToken, async cancellationToken =>
					{
						// Reads the user's current annual entry for this year, then overwrites its
						// days with the configured default (cast to int) and marks it active.
						var currentAnnualLeaveDays = (await _leaveService.GetSingleUserAnnualLeaveAsync(getSingleUserAnnualLeaveRequest, requestOriginatingUserConnectionContextScope, cancellationToken)).AnnualLeaveDays;
						var assignAnnualLeaveDaysToTheUserRequest = new SingleUserAnnualLeave
						{
							UserId = result.UserId,
							Year = currentYear,
							LeaveTypes = [
								currentAnnualLeaveDays with
								{
									AnnualLeaveDays = (int)leaveSettings.DefaultNewUserLeave,
									Active = true,
								},
								],
						};
						await _leaveService.UpdateSingleUserAnnualLeaveAsync(assignAnnualLeaveDaysToTheUserRequest, requestOriginatingUserConnectionContextScope, cancellationToken);
					});
				}
			}
		}

		// Returns the user as created by the database, even if the leave assignment above changed
		// leave data.
		return result;
	}
}
