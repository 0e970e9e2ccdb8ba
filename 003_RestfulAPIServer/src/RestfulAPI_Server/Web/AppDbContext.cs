using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace RestfulAPI_Server.Web;

public sealed class MyUser : IdentityUser
{

}

public sealed class AppDbContext(DbContextOptions<AppDbContext> options)
    : IdentityDbContext<MyUser>(options);
