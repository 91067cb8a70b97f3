// A plain stand-in for the CMS's sign-in: every request is signed in as one user, with the roles
// that the setting User:Roles lists (comma-separated). It checks no password.
using System;
using System.Linq;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public class StandInSignIn : AuthenticationHandler<AuthenticationSchemeOptions>
{
	private readonly IConfiguration _configuration;

	public StandInSignIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
		: base(options, logger, encoder)
	{
		_configuration = configuration;
	}

	protected override Task<AuthenticateResult> HandleAuthenticateAsync()
	{
		var roles = (_configuration["User:Roles"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		var identity = new ClaimsIdentity(roles.Select(role => new Claim(ClaimTypes.Role, role)).Prepend(new Claim(ClaimTypes.Name, "admin")), Scheme.Name);
		return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
	}
}
