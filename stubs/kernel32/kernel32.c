/*
 * Stand-in for the three calls of kernel32 that ShimLoader makes to load quotesmgr2_shim from
 * the folder that quotesmgr2_net.config names: SetDllDirectory keeps the folder, GetDllDirectory
 * copies it into the caller's buffer, LoadLibrary opens the named file in it with dlopen. The
 * strings are UTF-16, as CharSet.Unicode passes them.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

static uint16_t directory[4096];

static size_t length16(const uint16_t *text)
{
	size_t length = 0;
	while (text && text[length])
		++length;
	return length;
}

static void toUtf8(const uint16_t *text, char *out, size_t size)
{
	size_t used = 0;
	for (; text && *text; ++text)
	{
		uint32_t c = *text;
		if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
		int bytes = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
		if (used + bytes >= size)
			break;
		out[used++] = bytes == 1 ? (char)c : (char)(((0xFF00 >> bytes) & 0xFF) | (c >> (6 * (bytes - 1))));
		for (int k = bytes - 2; k >= 0; --k)
			out[used++] = (char)(0x80 | ((c >> (6 * k)) & 0x3F));
	}
	out[used] = '\0';
}

EXPORT int SetDllDirectory(const uint16_t *pathName)
{
	size_t length = length16(pathName);
	if (length >= sizeof(directory) / sizeof(directory[0]))
	{
		errno = ENAMETOOLONG;
		return 0;
	}
	for (size_t i = 0; i <= length; ++i)
		directory[i] = pathName ? pathName[i] : 0;
	return 1;
}

/* Returns the folder's length, or the size that the buffer needs when it is too small. */
EXPORT int GetDllDirectory(int bufferLength, uint16_t *buffer)
{
	int length = (int)length16(directory);
	if (length + 1 > bufferLength)
		return length + 1;
	for (int i = 0; i <= length; ++i)
		buffer[i] = directory[i];
	return length;
}

/* The handle of the file in the folder, or NULL with errno set. */
EXPORT void *LoadLibrary(const uint16_t *fileName)
{
	char folder[8192], name[1024], path[9300];
	toUtf8(directory, folder, sizeof(folder));
	toUtf8(fileName, name, sizeof(name));
	snprintf(path, sizeof(path), "%s%s%s", folder, folder[0] ? "/" : "", name);
	void *handle = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
	if (!handle)
		errno = access(path, R_OK) == 0 ? ENOEXEC : errno;
	return handle;
}
