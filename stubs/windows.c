/* Stand-in for the Windows host, not Windows itself: loaded with LD_PRELOAD by stubs/windows.
 * uname() reports the Windows version in WINDOWS_VERSION (default 10.0.19045) as the release.
 * The path calls read a path the Windows way: a backslash is a separator, and a drive letter
 * (at the start or after a slash) is the machine's root. mkdir creates missing parent folders,
 * as CreateDirectory does; a .bat file is executable and runs with cmd.exe from PATH. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/utsname.h>
#include <unistd.h>

#define REAL(name) static __typeof__(name) *real; if (!real) real = dlsym(RTLD_NEXT, #name)
#define WRAP(type, name, params, args) type name params { REAL(name); char buf[PATH_MAX]; path = win(path, buf); return real args; }

static const char *win(const char *path, char *buf)
{
	if (!path || !strpbrk(path, "\\:"))
		return path;
	const char *from = path;
	for (const char *s = path; *s; s++)
		if ((s == path || s[-1] == '/') && isalpha((unsigned char)s[0]) && s[1] == ':' && (!s[2] || s[2] == '\\' || s[2] == '/'))
			from = s + 2;
	snprintf(buf, PATH_MAX, "%s", *from ? from : "/");
	for (char *c = buf; *c; c++)
		if (*c == '\\')
			*c = '/';
	return buf;
}

static int bat(const char *path)
{
	size_t n = strlen(path);
	return n > 4 && !strcasecmp(path + n - 4, ".bat");
}

int uname(struct utsname *u)
{
	REAL(uname);
	const char *version = getenv("WINDOWS_VERSION");
	int r = real(u);
	if (r == 0)
		snprintf(u->release, sizeof u->release, "%s", version ? version : "10.0.19045");
	return r;
}

int open(const char *path, int flags, ...)
{
	REAL(open);
	char buf[PATH_MAX];
	va_list ap;
	va_start(ap, flags);
	mode_t mode = (flags & (O_CREAT | O_TMPFILE)) ? va_arg(ap, int) : 0;
	va_end(ap);
	return real(win(path, buf), flags, mode);
}

int open64(const char *path, int flags, ...) __attribute__((alias("open")));

WRAP(int, stat, (const char *path, struct stat *st), (path, st))
WRAP(int, lstat, (const char *path, struct stat *st), (path, st))
WRAP(DIR *, opendir, (const char *path), (path))
WRAP(int, unlink, (const char *path), (path))
WRAP(int, rmdir, (const char *path), (path))
WRAP(int, chdir, (const char *path), (path))
WRAP(int, access, (const char *path, int mode), (path, bat(path) ? mode & ~X_OK : mode))

int mkdir(const char *path, mode_t mode)
{
	REAL(mkdir);
	char buf[PATH_MAX];
	if (win(path, buf) != buf)
		return real(path, mode);
	for (char *s = strchr(buf + 1, '/'); s; s = strchr(s + 1, '/'))
	{
		*s = '\0';
		real(buf, mode);
		*s = '/';
	}
	return real(buf, mode);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
	REAL(execve);
	char buf[PATH_MAX];
	path = win(path, buf);
	if (bat(path))
	{
		char *const cmd[] = { "cmd.exe", "/C", (char *)path, NULL };
		return execvpe("cmd.exe", cmd, envp);
	}
	return real(path, argv, envp);
}
