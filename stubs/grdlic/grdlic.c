/*
 * Stand-in for Guardant's native runtime (grdlic.dll / libgrdlic.so), its dongles and its
 * activation server, which can't be had here. It exports the entry points that GrdlicApi binds,
 * with the parameter lists that GrdlicApi gives them. It is not the vendor's code.
 *
 * Licence check: GrdFeatureLogin always refuses (GRD_FEATURE_NOT_FOUND), every call on a feature
 * handle answers GRD_INVALID_HANDLE and GrdVerifyDigest answers GRD_INVALID_DIGEST.
 * Activation server: every call that would reach it answers GRD_ACTIVATION_NOT_AVAILABLE and
 * connects nowhere.
 *
 * Store: the folder named by GRDLIC_STUB_STORE, else $HOME/.grdlic_stub, one file <licenseId>.lic
 * per installed licence.
 * Licence format (what GrdLicenseInstall takes and GrdLicenseExtractForRehost hands out): text,
 * one "name=value" line per field: licenseId (required), dongleId, dongleModel (0x80 Sign,
 * 0x400 DL), firmwareState, driverType, isTrial, isVtcSupported, isVtcEnabled, timerError,
 * isBroken. Numbers are decimal or 0x-hex; flags are 0/1 or false/true; a missing field is 0.
 * In GrdGetLicenseInfo, "flags" holds isTrial 1, isVtcEnabled 2, isVtcSupported 4, timerError 8.
 * Serial numbers: two or more groups of ASCII letters and digits joined by single '-'
 * (for example ABCD-1234-EF56).
 *
 * Status codes: GRD_OK 0, GRD_INVALID_HANDLE 1, GRD_FEATURE_NOT_FOUND 2,
 * GRD_INVALID_SERIAL_NUMBER 5, GRD_LICENSE_NOT_ACTIVATED 7, GRD_INCORRECT_RESPONSE_DATA 15,
 * GRD_ACTIVATION_NOT_AVAILABLE 19, GRD_INVALID_PARAMETER 23, GRD_DONGLE_NOT_FOUND 33,
 * GRD_NO_RESULTS_FOUND 34, GRD_INVALID_DIGEST 35.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

enum
{
	GRD_OK = 0, GRD_INVALID_HANDLE = 1, GRD_FEATURE_NOT_FOUND = 2, GRD_INVALID_SERIAL_NUMBER = 5,
	GRD_LICENSE_NOT_ACTIVATED = 7, GRD_INCORRECT_RESPONSE_DATA = 15, GRD_ACTIVATION_NOT_AVAILABLE = 19,
	GRD_INVALID_PARAMETER = 23, GRD_DONGLE_NOT_FOUND = 33, GRD_NO_RESULTS_FOUND = 34, GRD_INVALID_DIGEST = 35
};

enum { LICENSE_ID, DONGLE_ID, DONGLE_MODEL, FIRMWARE_STATE, DRIVER_TYPE, IS_TRIAL, IS_VTC_SUPPORTED, IS_VTC_ENABLED, TIMER_ERROR, IS_BROKEN, FIELDS };
static const char *field_names[FIELDS] = { "licenseId", "dongleId", "dongleModel", "firmwareState", "driverType",
	"isTrial", "isVtcSupported", "isVtcEnabled", "timerError", "isBroken" };
#define MAX_LICENSES 256

static unsigned last_installed[FIELDS];
static int has_last_installed;

static const char *store_dir(void)
{
	static char path[4096];
	const char *dir = getenv("GRDLIC_STUB_STORE");
	if (dir && *dir)
		snprintf(path, sizeof path, "%s", dir);
	else
		snprintf(path, sizeof path, "%s/.grdlic_stub", getenv("HOME") ? getenv("HOME") : ".");
	mkdir(path, 0700);
	return path;
}

static void licence_path(unsigned licenseId, char *path, size_t size)
{
	snprintf(path, size, "%s/%u.lic", store_dir(), licenseId);
}

/* Parses a licence; says whether it names its licenseId. */
static int parse_licence(const char *text, size_t len, unsigned *v)
{
	char *copy = strndup(text, len), *save = NULL, *line;
	int hasId = 0;
	memset(v, 0, FIELDS * sizeof *v);
	for (line = strtok_r(copy, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save))
	{
		char *eq = strchr(line, '=');
		if (!eq)
			continue;
		*eq = 0;
		for (int i = 0; i < FIELDS; i++)
			if (strcmp(line, field_names[i]) == 0)
			{
				v[i] = strcmp(eq + 1, "true") == 0 ? 1 : (unsigned)strtoul(eq + 1, NULL, 0);
				hasId |= i == LICENSE_ID;
			}
	}
	free(copy);
	return hasId;
}

static char *format_licence(const unsigned *v)
{
	char *text = NULL;
	size_t size = 0;
	FILE *f = open_memstream(&text, &size);
	for (int i = 0; i < FIELDS; i++)
		fprintf(f, i == DONGLE_MODEL ? "%s=0x%x\n" : "%s=%u\n", field_names[i], v[i]);
	fclose(f);
	return text;
}

static int save_licence(const unsigned *v)
{
	char path[4200], *text = format_licence(v);
	licence_path(v[LICENSE_ID], path, sizeof path);
	FILE *f = fopen(path, "w");
	int ok = f && fputs(text, f) >= 0;
	if (f)
		fclose(f);
	free(text);
	return ok;
}

/* Reads every stored licence into list; returns their number. */
static int load_licences(unsigned (*list)[FIELDS])
{
	int count = 0;
	struct dirent *entry;
	DIR *dir = opendir(store_dir());
	while (dir && count < MAX_LICENSES && (entry = readdir(dir)))
	{
		size_t n = strlen(entry->d_name);
		if (n < 5 || strcmp(entry->d_name + n - 4, ".lic") != 0)
			continue;
		char path[4600], text[4096];
		snprintf(path, sizeof path, "%s/%s", store_dir(), entry->d_name);
		FILE *f = fopen(path, "r");
		if (!f)
			continue;
		size_t len = fread(text, 1, sizeof text, f);
		fclose(f);
		if (parse_licence(text, len, list[count]))
			count++;
	}
	if (dir)
		closedir(dir);
	return count;
}

/* Finds the stored licence whose field (licenseId or dongleId) is id; returns 1 when found. */
static int find_licence(int field, unsigned id, unsigned *v)
{
	static unsigned list[MAX_LICENSES][FIELDS];
	int count = load_licences(list);
	for (int i = 0; i < count; i++)
		if (list[i][field] == id)
		{
			memcpy(v, list[i], sizeof list[i]);
			return 1;
		}
	return 0;
}

static int hand_out(char *text, void **out, unsigned *size)
{
	if (!out)
	{
		free(text);
		return GRD_INVALID_PARAMETER;
	}
	*out = text;
	if (size)
		*size = (unsigned)strlen(text);
	return GRD_OK;
}

static unsigned long long host_fingerprint(char *host, size_t size)
{
	unsigned long long hash = 1469598103934665603ULL;
	if (gethostname(host, size) != 0)
		snprintf(host, size, "localhost");
	host[size - 1] = 0;
	for (const char *c = host; *c; c++)
		hash = (hash ^ (unsigned char)*c) * 1099511628211ULL;
	return hash;
}

/* The number written after "name" in a visibility JSON, in decimal or hex; 0 when absent. */
static unsigned visibility_number(const char *visibility, const char *name)
{
	char key[64];
	snprintf(key, sizeof key, "\"%s\"", name);
	const char *p = visibility ? strstr(visibility, key) : NULL;
	if (!p)
		return 0;
	for (p += strlen(key); *p == ' ' || *p == ':'; p++)
		;
	return (unsigned)strtoul(p, NULL, 0);
}

static const char *boolean(unsigned value)
{
	return value ? "true" : "false";
}

unsigned GrdGetApiVersion(unsigned *major, unsigned *minor)
{
	if (major)
		*major = 1;
	if (minor)
		*minor = 0;
	return (1u << 16) + 0;
}

int GrdGetErrorMessage(int error, int lang, char *buf, int bufSize)
{
	static const struct { int code; const char *text; } messages[] = {
		{ GRD_OK, "Success" }, { GRD_INVALID_HANDLE, "Invalid handle" },
		{ GRD_FEATURE_NOT_FOUND, "Feature not found" }, { GRD_INVALID_SERIAL_NUMBER, "Invalid serial number" },
		{ GRD_LICENSE_NOT_ACTIVATED, "License is not activated" }, { GRD_INCORRECT_RESPONSE_DATA, "Incorrect response data" },
		{ GRD_ACTIVATION_NOT_AVAILABLE, "Activation server is not available" }, { GRD_INVALID_PARAMETER, "Invalid parameter" },
		{ GRD_DONGLE_NOT_FOUND, "Dongle not found" }, { GRD_NO_RESULTS_FOUND, "No results found" },
		{ GRD_INVALID_DIGEST, "Invalid digest" } };
	(void)lang;
	if (!buf || bufSize <= 0)
		return GRD_INVALID_PARAMETER;
	for (size_t i = 0; i < sizeof messages / sizeof messages[0]; i++)
		if (messages[i].code == error)
		{
			snprintf(buf, (size_t)bufSize, "%s", messages[i].text);
			return GRD_OK;
		}
	return GRD_INVALID_PARAMETER;
}

int GrdFree(void *anyObjRef)
{
	free(anyObjRef);
	return GRD_OK;
}

int GrdGetLicenseInfo(const char *visibility, const void *codes, char **licenses)
{
	static unsigned list[MAX_LICENSES][FIELDS];
	unsigned licenseId = visibility_number(visibility, "licenseId");
	unsigned mask = visibility_number(visibility, "dongleModel");
	int count = load_licences(list), first = 1;
	char *text = NULL;
	size_t size = 0;
	FILE *f = open_memstream(&text, &size);
	(void)codes;
	fputs("{\"licenses\":[", f);
	for (int i = 0; i < count; i++)
	{
		unsigned *v = list[i];
		if ((licenseId && v[LICENSE_ID] != licenseId) || (mask && !(v[DONGLE_MODEL] & mask)))
			continue;
		fprintf(f, "%s{\"licenseId\":%u,\"isBroken\":%u,\"flags\":%u,"
			"\"flagsAsFields\":{\"inaccessible\":false,\"isTrial\":%s,\"isVtcEnabled\":%s,\"isVtcSupported\":%s,\"timerError\":%s},"
			"\"dongleInfo\":{\"dongleId\":%d,\"dongleModel\":%u,\"firmwareState\":%u,\"typeFlags\":0,\"driverType\":%u}}",
			first ? "" : ",", v[LICENSE_ID], v[IS_BROKEN],
			(v[IS_TRIAL] ? 1u : 0u) | (v[IS_VTC_ENABLED] ? 2u : 0u) | (v[IS_VTC_SUPPORTED] ? 4u : 0u) | (v[TIMER_ERROR] ? 8u : 0u),
			boolean(v[IS_TRIAL]), boolean(v[IS_VTC_ENABLED]), boolean(v[IS_VTC_SUPPORTED]), boolean(v[TIMER_ERROR]),
			(int32_t)v[DONGLE_ID], v[DONGLE_MODEL], v[FIRMWARE_STATE], v[DRIVER_TYPE]);
		first = 0;
	}
	fputs("]}", f);
	fclose(f);
	return hand_out(text, (void **)licenses, NULL);
}

int GrdLicenseInstall(const void *data, int size)
{
	unsigned v[FIELDS];
	if (!data || size <= 0 || !parse_licence(data, (size_t)size, v))
		return GRD_INCORRECT_RESPONSE_DATA;
	if (!save_licence(v))
		return GRD_INVALID_PARAMETER;
	memcpy(last_installed, v, sizeof v);
	has_last_installed = 1;
	return GRD_OK;
}

int GrdLicenseRemove(unsigned licenseId)
{
	char path[4200];
	unsigned v[FIELDS];
	if (!find_licence(LICENSE_ID, licenseId, v))
		return GRD_LICENSE_NOT_ACTIVATED;
	licence_path(licenseId, path, sizeof path);
	remove(path);
	return GRD_OK;
}

int GrdLicenseExtractForRehost(unsigned licenseId, void **outDonorLicense, unsigned *size)
{
	unsigned v[FIELDS];
	if (!find_licence(LICENSE_ID, licenseId, v))
		return GRD_LICENSE_NOT_ACTIVATED;
	int status = hand_out(format_licence(v), outDonorLicense, size);
	return status == GRD_OK ? GrdLicenseRemove(licenseId) : status;
}

int GrdLicenseCreateActivationRequest(void **outRequest, unsigned *size)
{
	char host[256], *text = NULL;
	unsigned long long fingerprint = host_fingerprint(host, sizeof host);
	if (asprintf(&text, "request=activation\nhostName=%s\nfingerprint=%016llx\n", host, fingerprint) < 0)
		return GRD_INVALID_PARAMETER;
	return hand_out(text, outRequest, size);
}

int GrdLicenseCreateUpdateRequest(unsigned licenseId, void **outRequest, unsigned *size)
{
	char host[256], *text = NULL;
	unsigned v[FIELDS];
	if (!find_licence(LICENSE_ID, licenseId, v) && !find_licence(DONGLE_ID, licenseId, v))
		return GRD_LICENSE_NOT_ACTIVATED;
	unsigned long long fingerprint = host_fingerprint(host, sizeof host);
	if (asprintf(&text, "request=update\nhostName=%s\nfingerprint=%016llx\nlicenseId=%u\ndongleId=%u\n",
			host, fingerprint, v[LICENSE_ID], v[DONGLE_ID]) < 0)
		return GRD_INVALID_PARAMETER;
	return hand_out(text, outRequest, size);
}

int GrdGetHostFingerprint(char **hostFingerprint, const char *visibility)
{
	char host[256], *text = NULL;
	unsigned long long fingerprint = host_fingerprint(host, sizeof host);
	(void)visibility;
	if (asprintf(&text, "{\"hostName\":\"%s\",\"fingerprint\":\"%016llx\"}", host, fingerprint) < 0)
		return GRD_INVALID_PARAMETER;
	return hand_out(text, (void **)hostFingerprint, NULL);
}

int GrdGetHostInfo(const char *visibility, char **hostInfo)
{
	char host[256], *text = NULL;
	unsigned long long fingerprint = host_fingerprint(host, sizeof host);
	(void)visibility;
	if (asprintf(&text, "[{\"hostName\":\"%s\",\"fingerprint\":\"%016llx\",\"isLocal\":true}]", host, fingerprint) < 0)
		return GRD_INVALID_PARAMETER;
	return hand_out(text, (void **)hostInfo, NULL);
}

int GrdGetSessionInfo(const char *visibility, const void *codes, char **sessionInfo)
{
	(void)visibility;
	(void)codes;
	return hand_out(strdup("[]"), (void **)sessionInfo, NULL);
}

int GrdGetOfflineLicenseUpdateConfirmationInfo(char **confirmationInfo)
{
	char *text = NULL;
	if (!has_last_installed)
		return GRD_NO_RESULTS_FOUND;
	if (asprintf(&text, "{\"licenseId\":%u,\"dongleId\":%d}", last_installed[LICENSE_ID], (int32_t)last_installed[DONGLE_ID]) < 0)
		return GRD_INVALID_PARAMETER;
	return hand_out(text, (void **)confirmationInfo, NULL);
}

int GrdLedBlink(unsigned dongleId)
{
	unsigned v[FIELDS];
	return find_licence(DONGLE_ID, dongleId, v) ? GRD_OK : GRD_DONGLE_NOT_FOUND;
}

int GrdSetDriverType(const void *codes, unsigned dongleId, unsigned driverType)
{
	unsigned v[FIELDS];
	(void)codes;
	if (!find_licence(DONGLE_ID, dongleId, v))
		return GRD_DONGLE_NOT_FOUND;
	v[DRIVER_TYPE] = driverType;
	return save_licence(v) ? GRD_OK : GRD_INVALID_PARAMETER;
}

int GrdLicenseCheckSerialNumberFormat(const char *serialNumber)
{
	int groups = 0, length = 0;
	if (!serialNumber)
		return GRD_INVALID_PARAMETER;
	for (const char *c = serialNumber;; c++)
	{
		if (isascii((unsigned char)*c) && isalnum((unsigned char)*c))
			length++;
		else if ((*c == '-' || *c == 0) && length > 0)
		{
			groups++;
			length = 0;
			if (*c == 0)
				break;
		}
		else
			return GRD_INVALID_SERIAL_NUMBER;
	}
	return groups >= 2 ? GRD_OK : GRD_INVALID_SERIAL_NUMBER;
}

/* The licence check: no login succeeds, so no handle is ever valid. */
int GrdFeatureLogin(unsigned featureId, const void *codes, const char *visibility, unsigned *handle)
{
	(void)featureId;
	(void)codes;
	(void)visibility;
	(void)handle;
	return GRD_FEATURE_NOT_FOUND;
}

int GrdVerifyDigest(int publicKeySize, const void *publicKey, int dataSize, const void *data, int signSize, const void *sign)
{
	return GRD_INVALID_DIGEST;
}

int GrdFeatureLogout(unsigned handle) { return GRD_INVALID_HANDLE; }
int GrdFeatureCheck(unsigned handle, int size, const void *publicKey) { return GRD_INVALID_HANDLE; }
int GrdFeatureGetInfo(unsigned handle, char **info) { return GRD_INVALID_HANDLE; }
int GrdFeatureEncrypt(unsigned handle, int size, void *data, int mode, void *context, int contextSize) { return GRD_INVALID_HANDLE; }
int GrdFeatureDecrypt(unsigned handle, int size, void *data, int mode, void *context, int contextSize) { return GRD_INVALID_HANDLE; }
int GrdFeatureCryptAndCount(unsigned handle, int size, void *data, int mode, void *context, int contextSize,
	unsigned decrypt, unsigned n, unsigned flags) { return GRD_INVALID_HANDLE; }
int GrdFeatureSign(unsigned handle, int size, const void *data, int signSize, void *sign) { return GRD_INVALID_HANDLE; }
int GrdFeatureGetTimeLimit(unsigned handle, long long *remainingTime) { return GRD_INVALID_HANDLE; }
int GrdGetRealTime(unsigned handle, long long *realTime) { return GRD_INVALID_HANDLE; }
int GrdFeatureGetMaxConcurrentResource(unsigned handle, unsigned *value) { return GRD_INVALID_HANDLE; }
int GrdFeatureGetRunCounter(unsigned handle, unsigned *value) { return GRD_INVALID_HANDLE; }
int GrdMemoryGetSize(unsigned handle, unsigned memoryId, long long *size) { return GRD_INVALID_HANDLE; }
int GrdMemoryRead(unsigned handle, unsigned memoryId, unsigned password, int size, unsigned offset, void *data) { return GRD_INVALID_HANDLE; }
int GrdMemoryWrite(unsigned handle, unsigned memoryId, unsigned password, int mode, int size, unsigned offset, const void *data) { return GRD_INVALID_HANDLE; }

/* The activation server: always refused, nothing is connected. */
int GrdLicenseActivate(const char *serialNumber, const char *host, unsigned port, const void *customerInfo, unsigned *licenseId) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdLicenseUpdate(unsigned licenseId, const char *host, unsigned port) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdLicenseCheckUpdateIsAvailable(unsigned licenseId, const char *host, unsigned port) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdLicenseCheckIsNotBanned(unsigned licenseId, const char *host, unsigned port) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdLicenseSendActivationRequest(const char *serialNumber, const void *customerInfo, const void *request, int requestSize,
	const char *host, unsigned port, void **response, unsigned *size) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdLicenseSendUpdateRequest(const void *request, int requestSize, const char *host, unsigned port, void **response, unsigned *size) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdLicenseRehost(const char *host, unsigned port, const void *donorLicense, int size) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdLicenseSendRehostRequest(const char *host, unsigned port, const void *donorLicense, int donorSize,
	const char *fingerprint, int fingerprintSize, void **recipientLicense, unsigned *size) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdLicenseDetach(const char *visibility, const void *features, unsigned count, unsigned duration, unsigned short resource,
	const char *fingerprint, void **recipientLicense, unsigned *size) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdLicenseReturnToPool(unsigned licenseId, void **licenseToReturn, unsigned *size) { return GRD_ACTIVATION_NOT_AVAILABLE; }
int GrdDongleSetLicense(unsigned dongleId, const char *serialNumber, unsigned driverType, const char *host, unsigned port) { return GRD_ACTIVATION_NOT_AVAILABLE; }
