/* Stand-in for a TPM 1.2 chip and its drivers, which are not on this machine: one library that
   exports the TBS entry points (tbs.dll) and the TDDL ones (tpmddl.dll, ifxtpm.dll, tpm.dll).
   It answers TPM_GetCapability (version), TPM_OIAP, TPM_Terminate_Handle, TPM_FieldUpgrade
   (info, start, update, complete) and TPM_CreateEndorsementKeyPair, with the checks and return
   codes of a TPM. The chip's state is a file of key=value lines named by TPM_STATE (default
   tpm.state): version, romcode, status, ownerauth, ek, maxchunk. It is read when the driver
   opens and written back when an upgrade completes or an endorsement key is made. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>
#include <openssl/rsa.h>
#include <openssl/sha.h>

#define TPM_SUCCESS 0x00
#define TPM_AUTHFAIL 0x01
#define TPM_BAD_PARAMETER 0x03
#define TPM_DISABLED_CMD 0x08
#define TPM_FAIL 0x09
#define TPM_BAD_ORDINAL 0x0A
#define TPM_RESOURCES 0x15
#define TPM_INVALID_AUTHHANDLE 0x22
#define TDDL_E_COMPONENT_NOT_FOUND 0x1081
#define TDDL_E_INSUFFICIENT_BUFFER 0x1085
#define TDDL_E_ALREADY_CLOSED 0x1088
#define TBS_E_BAD_PARAMETER 0x80284002
#define TBS_E_INVALID_CONTEXT 0x80284004
#define TBS_E_INSUFFICIENT_BUFFER 0x80284005
#define TBS_E_TPM_NOT_FOUND 0x8028400F
#define SCL_SIZE 338
#define NSESSIONS 4

typedef unsigned char u8;
static struct { u8 version[4], romcode[4], ownerauth[20]; unsigned status, ek, maxchunk; } chip;
static struct { unsigned handle; u8 nonceEven[20]; } sessions[NSESSIONS];
static struct { int started; unsigned size, received; u8 digest[20], version[4]; EVP_MD_CTX *sha; } upgrade;
static int opened;
static unsigned nextHandle = 0x02000000;

static unsigned be32(const u8 *p) { return (unsigned)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }
static void put32(u8 *p, unsigned v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }
static const char *statePath(void) { const char *p = getenv("TPM_STATE"); return p ? p : "tpm.state"; }

static int load(void)
{
	char line[256], key[32], val[128];
	FILE *f = fopen(statePath(), "r");
	int i;
	if (!f)
		return 0;
	memset(&chip, 0, sizeof chip);
	chip.maxchunk = 512;
	while (fgets(line, sizeof line, f))
		if (sscanf(line, " %31[^=]=%127s", key, val) == 2) {
			if (!strcmp(key, "version"))
				sscanf(val, "%hhu.%hhu.%hhu.%hhu", &chip.version[0], &chip.version[1], &chip.version[2], &chip.version[3]);
			else if (!strcmp(key, "romcode"))
				sscanf(val, "%hhu.%hhu.%hhu.%hhu", &chip.romcode[0], &chip.romcode[1], &chip.romcode[2], &chip.romcode[3]);
			else if (!strcmp(key, "status"))
				chip.status = strtoul(val, NULL, 0);
			else if (!strcmp(key, "ownerauth"))
				for (i = 0; i < 20; i++)
					sscanf(val + 2 * i, "%2hhx", &chip.ownerauth[i]);
			else if (!strcmp(key, "ek"))
				chip.ek = strtoul(val, NULL, 0);
			else if (!strcmp(key, "maxchunk"))
				chip.maxchunk = strtoul(val, NULL, 0);
		}
	fclose(f);
	memset(sessions, 0, sizeof sessions);
	upgrade.started = 0;
	return 1;
}

static void save(void)
{
	FILE *f = fopen(statePath(), "w");
	int i;
	if (!f)
		return;
	fprintf(f, "version=%u.%u.%u.%u\nromcode=%u.%u.%u.%u\nstatus=0x%02X\nownerauth=", chip.version[0],
		chip.version[1], chip.version[2], chip.version[3], chip.romcode[0], chip.romcode[1],
		chip.romcode[2], chip.romcode[3], chip.status);
	for (i = 0; i < 20; i++)
		fprintf(f, "%02x", chip.ownerauth[i]);
	fprintf(f, "\nek=%u\nmaxchunk=%u\n", chip.ek, chip.maxchunk);
	fclose(f);
}

static int findSession(unsigned handle)
{
	int i;
	for (i = 0; i < NSESSIONS; i++)
		if (handle && sessions[i].handle == handle)
			return i;
	return -1;
}

/* The owner's OIAP authorisation of FieldUpgrade start: in[353..] authHandle, nonceOdd,
   continueAuthSession, ownerAuth. */
static unsigned checkOwnerAuth(const u8 *in, unsigned len)
{
	u8 msg[61], hmac[20];
	unsigned hmacLen;
	int s;
	if (be32(in) >> 16 != 0xC2 || len < 398)
		return TPM_AUTHFAIL;
	if ((s = findSession(be32(in + 353))) < 0)
		return TPM_INVALID_AUTHHANDLE;
	{
		u8 params[4 + 343];
		memcpy(params, in + 6, 4);
		memcpy(params + 4, in + 10, 343);
		SHA1(params, sizeof params, msg);
	}
	memcpy(msg + 20, sessions[s].nonceEven, 20);
	memcpy(msg + 40, in + 357, 21);
	HMAC(EVP_sha1(), chip.ownerauth, 20, msg, sizeof msg, hmac, &hmacLen);
	if (memcmp(hmac, in + 378, 20)) {
		sessions[s].handle = 0;
		return TPM_AUTHFAIL;
	}
	if (in[377])
		RAND_bytes(sessions[s].nonceEven, 20);
	else
		sessions[s].handle = 0;
	return TPM_SUCCESS;
}

static unsigned fieldUpgrade(const u8 *in, unsigned len, u8 *data, unsigned *n)
{
	unsigned chunk = chip.maxchunk ? chip.maxchunk : 512, rc, l;
	u8 digest[20];
	switch (len > 10 ? in[10] : 0) {
	case 1:
		memset(data, 0, 64);
		data[3] = chip.status;
		data[20] = chip.maxchunk >> 8;
		data[21] = chip.maxchunk;
		*n = 64;
		return TPM_SUCCESS;
	case 2:
		if (len < 15 + SCL_SIZE || be32(in + 11) != SCL_SIZE || be32(in + 15 + 20) == 0)
			return TPM_BAD_PARAMETER;
		if ((chip.status & 0x02) && (rc = checkOwnerAuth(in, len)) != TPM_SUCCESS)
			return rc;
		upgrade.started = 1;
		upgrade.size = be32(in + 15 + 20);
		upgrade.received = 0;
		memcpy(upgrade.digest, in + 15 + 24, 20);
		memcpy(upgrade.version, in + 15 + 44, 4);
		if (!upgrade.sha)
			upgrade.sha = EVP_MD_CTX_new();
		EVP_DigestInit_ex(upgrade.sha, EVP_sha1(), NULL);
		return TPM_SUCCESS;
	case 3:
		l = len >= 13 ? in[11] << 8 | in[12] : 0;
		if (!upgrade.started || len < 13 + l || l > chunk || upgrade.received + l > upgrade.size)
			return TPM_BAD_PARAMETER;
		EVP_DigestUpdate(upgrade.sha, in + 13, l);
		upgrade.received += l;
		return TPM_SUCCESS;
	case 4:
		if (!upgrade.started || upgrade.received != upgrade.size)
			return upgrade.started = 0, TPM_FAIL;
		upgrade.started = 0;
		EVP_DigestFinal_ex(upgrade.sha, digest, NULL);
		if (memcmp(digest, upgrade.digest, 20))
			return TPM_FAIL;
		memcpy(chip.version, upgrade.version, 4);
		save();
		return TPM_SUCCESS;
	}
	return TPM_BAD_ORDINAL;
}

/* The TPM_PUBKEY of a new 2048-bit RSA key: the key parms as sent, keyLength, modulus. */
static unsigned createEK(const u8 *in, unsigned len, u8 *data, unsigned *n)
{
	EVP_PKEY *key;
	BIGNUM *modulus = NULL;
	u8 sum[284 + 20];
	if (len < 54)
		return TPM_BAD_PARAMETER;
	if (chip.ek)
		return TPM_DISABLED_CMD;
	if (!(key = EVP_RSA_gen(2048)) || !EVP_PKEY_get_bn_param(key, "n", &modulus))
		return TPM_FAIL;
	memcpy(data, in + 30, 24);
	put32(data + 24, 256);
	BN_bn2binpad(modulus, data + 28, 256);
	BN_free(modulus);
	EVP_PKEY_free(key);
	memcpy(sum, data, 284);
	memcpy(sum + 284, in + 10, 20);
	SHA1(sum, sizeof sum, data + 284);
	*n = 304;
	chip.ek = 1;
	save();
	return TPM_SUCCESS;
}

static unsigned command(const u8 *in, unsigned len, u8 *data, unsigned *n)
{
	int s;
	switch (be32(in + 6)) {
	case 0x65: /* TPM_GetCapability, TPM_CAP_VERSION_VAL */
		if (len < 18 || be32(in + 10) != 0x1A || be32(in + 14) != 0)
			return TPM_BAD_PARAMETER;
		memset(data, 0, 23);
		put32(data, 19);
		data[5] = 0x30;
		memcpy(data + 6, chip.version, 4);
		data[11] = 2;    /* specLevel */
		data[12] = 3;    /* errataRev */
		data[18] = 4;    /* vendorSpecificSize */
		memcpy(data + 19, chip.romcode, 4);
		*n = 23;
		return TPM_SUCCESS;
	case 0x0A: /* TPM_OIAP */
		for (s = 0; s < NSESSIONS && sessions[s].handle; s++)
			;
		if (s == NSESSIONS)
			return TPM_RESOURCES;
		sessions[s].handle = nextHandle++;
		RAND_bytes(sessions[s].nonceEven, 20);
		put32(data, sessions[s].handle);
		memcpy(data + 4, sessions[s].nonceEven, 20);
		*n = 24;
		return TPM_SUCCESS;
	case 0x96: /* TPM_Terminate_Handle */
		if (len < 14 || (s = findSession(be32(in + 10))) < 0)
			return TPM_INVALID_AUTHHANDLE;
		sessions[s].handle = 0;
		return TPM_SUCCESS;
	case 0xAA:
		return fieldUpgrade(in, len, data, n);
	case 0x78:
		return createEK(in, len, data, n);
	}
	return TPM_BAD_ORDINAL;
}

/* One command through a driver: closed, shortCode for an answer that does not fit. */
static unsigned transmit(const u8 *in, unsigned len, u8 *out, unsigned *outLen, unsigned closed, unsigned shortCode)
{
	u8 data[512];
	unsigned n = 0, rc;
	if (!opened)
		return closed;
	if (len < 10)
		rc = TPM_BAD_PARAMETER;
	else
		rc = command(in, len, data, &n);
	if (rc != TPM_SUCCESS)
		n = 0;
	if (*outLen < 10 + n)
		return shortCode;
	out[0] = 0;
	out[1] = len >= 2 && in[1] == 0xC2 ? 0xC5 : 0xC4;
	put32(out + 2, 10 + n);
	put32(out + 6, rc);
	memcpy(out + 10, data, n);
	*outLen = 10 + n;
	return 0;
}

unsigned TDDL_Open(void)
{
	return (opened = load()) ? 0 : TDDL_E_COMPONENT_NOT_FOUND;
}

int TDDL_TransmitData(const u8 *in, unsigned len, u8 *out, unsigned *outLen)
{
	return transmit(in, len, out, outLen, TDDL_E_ALREADY_CLOSED, TDDL_E_INSUFFICIENT_BUFFER);
}

unsigned TDDL_Close(void)
{
	opened = 0;
	return 0;
}

unsigned Tbsi_Context_Create(const unsigned *params, void **context)
{
	if (!params || *params != 1)
		return TBS_E_BAD_PARAMETER;
	if (!(opened = load()))
		return TBS_E_TPM_NOT_FOUND;
	*context = &chip;
	return 0;
}

int Tbsip_Submit_Command(void *context, unsigned locality, unsigned priority, const u8 *in, unsigned len, u8 *out, unsigned *outLen)
{
	if (context != &chip)
		return TBS_E_INVALID_CONTEXT;
	return transmit(in, len, out, outLen, TBS_E_INVALID_CONTEXT, TBS_E_INSUFFICIENT_BUFFER);
}

unsigned Tbsip_Context_Close(void *context)
{
	if (context != &chip)
		return TBS_E_INVALID_CONTEXT;
	opened = 0;
	return 0;
}
