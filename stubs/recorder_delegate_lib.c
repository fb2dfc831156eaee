/*
 * Stand-in for the native recorder library recorder_delegate_lib.dll, which can't be had here.
 * It keeps what it is given in this process's memory and uploads nothing: each event call adds a
 * line to the current batch, and get_last_batch_debug_string shows that batch. The global state
 * lives before and across initialization; everything else starts anew with initialize_recorder.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_ITEMS 256
#define TEXT(s) ((s) ? (s) : "")

typedef struct { char *data; size_t len; } buffer;
typedef struct { int32_t id; char *token; } account;
typedef struct { uint64_t id; int32_t account; int32_t code; int64_t start_ms; } duration;
typedef struct { int32_t key; char *hex; } keyed_token;

static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;
static buffer session_invariants, global_state, batch;
static int32_t log_source, next_account_id = 1, test_codes[MAX_ITEMS];
static int64_t session_number = 1;
static uint64_t next_duration_id = 1;
static char *cookie, *oauth_token, *experiment_token;
static account accounts[MAX_ITEMS];
static duration durations[MAX_ITEMS];
static keyed_token keyed_tokens[MAX_ITEMS];
static int account_count, duration_count, keyed_token_count, test_code_count;

static void append(buffer *b, const void *data, size_t size) {
  b->data = realloc(b->data, b->len + size + 1);
  memcpy(b->data + b->len, data, size);
  b->len += size;
  b->data[b->len] = '\0';
}

static void vappendf(buffer *b, const char *format, va_list args) {
  va_list copy;
  va_copy(copy, args);
  int size = vsnprintf(NULL, 0, format, copy);
  va_end(copy);
  char *text = malloc(size + 1);
  vsnprintf(text, size + 1, format, args);
  append(b, text, size);
  free(text);
}

static void appendf(buffer *b, const char *format, ...) {
  va_list args;
  va_start(args, format);
  vappendf(b, format, args);
  va_end(args);
}

static void append_hex(buffer *b, const uint8_t *bytes, int32_t size) {
  for (int32_t i = 0; bytes && i < size; i++) appendf(b, "%02x", bytes[i]);
}

static char *hex(const uint8_t *bytes, int32_t size) {
  buffer b = {0};
  append(&b, "", 0);
  append_hex(&b, bytes, size);
  return b.data;
}

static void replace(char **field, char *value) {
  free(*field);
  *field = value;
}

static int find_account(int32_t id) {
  for (int i = 0; i < account_count; i++) {
    if (accounts[i].id == id) return i;
  }
  return -1;
}

/* Account 0 stands for a global call, which needs no registered account. */
static bool known_account(int32_t id) { return id == 0 || find_account(id) >= 0; }

static int64_t now_ms(void) {
  struct timespec now;
  clock_gettime(CLOCK_MONOTONIC, &now);
  return (int64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}

/* Adds a line to the batch; the caller holds the mutex. Account 0 stands for a global call. */
static void vline(int32_t account_id, const uint8_t *details, int32_t size, const char *format,
                  va_list args) {
  vappendf(&batch, format, args);
  if (account_id) appendf(&batch, " account=%d", account_id);
  if (details && size > 0) {
    append(&batch, " details=", 9);
    append_hex(&batch, details, size);
  }
  append(&batch, "\n", 1);
}

static void line(int32_t account_id, const char *format, ...) {
  va_list args;
  va_start(args, format);
  vline(account_id, NULL, 0, format, args);
  va_end(args);
}

/* Records an event call; false, recording nothing, when the account is not registered. */
static bool record(int32_t account_id, const uint8_t *details, int32_t size, const char *format, ...) {
  pthread_mutex_lock(&mutex);
  bool known = known_account(account_id);
  if (known) {
    va_list args;
    va_start(args, format);
    vline(account_id, details, size, format, args);
    va_end(args);
  }
  pthread_mutex_unlock(&mutex);
  return known;
}

static int64_t copy_out(buffer *stored, uint8_t *out, int64_t size) {
  pthread_mutex_lock(&mutex);
  int64_t length = stored->len;
  if (out && size >= length && length > 0) memcpy(out, stored->data, length);
  pthread_mutex_unlock(&mutex);
  return length;
}

/* Concatenated protobuf messages parse as their merge, so a merge appends. */
static bool merge_into(buffer *stored, const uint8_t *bytes, int32_t size) {
  pthread_mutex_lock(&mutex);
  if (bytes && size > 0) append(stored, bytes, size);
  pthread_mutex_unlock(&mutex);
  return true;
}

static void set_text(char **field, char *value) {
  pthread_mutex_lock(&mutex);
  replace(field, value);
  pthread_mutex_unlock(&mutex);
}

static void clear_accounts(void) {
  for (int i = 0; i < account_count; i++) free(accounts[i].token);
  account_count = 0;
}

static uint64_t start_duration(int32_t account_id, int32_t code) {
  pthread_mutex_lock(&mutex);
  uint64_t id = 0;
  if (known_account(account_id) && duration_count < MAX_ITEMS) {
    id = next_duration_id++;
    durations[duration_count++] = (duration){id, account_id, code, now_ms()};
  }
  pthread_mutex_unlock(&mutex);
  return id;
}

/* Ends (records) or, with a NULL call name, cancels a duration event started for the account. */
static bool finish_duration(int32_t account_id, uint64_t id, const char *call) {
  pthread_mutex_lock(&mutex);
  int found = -1;
  for (int i = 0; i < duration_count; i++) {
    if (durations[i].id == id && durations[i].account == account_id) found = i;
  }
  if (!known_account(account_id)) found = -1;
  if (found >= 0) {
    duration d = durations[found];
    if (call) line(account_id, "%s event=%d duration=%lld", call, d.code, (long long)(now_ms() - d.start_ms));
    durations[found] = durations[--duration_count];
  }
  pthread_mutex_unlock(&mutex);
  return found >= 0;
}

EXPORT bool initialize_recorder(int32_t source, const uint8_t *client_info, int32_t size) {
  pthread_mutex_lock(&mutex);
  clear_accounts();
  next_account_id = 1;
  for (int i = 0; i < keyed_token_count; i++) free(keyed_tokens[i].hex);
  duration_count = keyed_token_count = test_code_count = 0;
  session_invariants.len = batch.len = 0;
  replace(&cookie, NULL);
  replace(&oauth_token, NULL);
  replace(&experiment_token, NULL);
  log_source = source;
  session_number = 1;
  pthread_mutex_unlock(&mutex);
  return true;
}

EXPORT int64_t get_session_invariants(uint8_t *out, int64_t size) {
  return copy_out(&session_invariants, out, size);
}

EXPORT bool merge_session_invariants(const uint8_t *bytes, int32_t size) {
  return merge_into(&session_invariants, bytes, size);
}

EXPORT int64_t get_global_state(uint8_t *out, int64_t size) { return copy_out(&global_state, out, size); }

EXPORT bool merge_global_state(const uint8_t *bytes, int32_t size) {
  return merge_into(&global_state, bytes, size);
}

EXPORT void set_zwieback_cookie(const char *value) { set_text(&cookie, value ? strdup(value) : NULL); }

EXPORT void set_oauth_token(const char *token) { set_text(&oauth_token, token ? strdup(token) : NULL); }

EXPORT void set_experiment_token(const uint8_t *bytes, int32_t size) {
  set_text(&experiment_token, hex(bytes, size));
}

EXPORT void clear_experiment_token(void) { set_text(&experiment_token, NULL); }

EXPORT void clear_keyed_experiment_token(int32_t key) {
  pthread_mutex_lock(&mutex);
  for (int i = 0; i < keyed_token_count; i++) {
    if (keyed_tokens[i].key == key) {
      free(keyed_tokens[i].hex);
      keyed_tokens[i--] = keyed_tokens[--keyed_token_count];
    }
  }
  pthread_mutex_unlock(&mutex);
}

EXPORT void set_keyed_experiment_token(int32_t key, const uint8_t *bytes, int32_t size) {
  clear_keyed_experiment_token(key);
  pthread_mutex_lock(&mutex);
  if (keyed_token_count < MAX_ITEMS) keyed_tokens[keyed_token_count++] = (keyed_token){key, hex(bytes, size)};
  pthread_mutex_unlock(&mutex);
}

EXPORT void add_test_code(int32_t code) {
  pthread_mutex_lock(&mutex);
  if (test_code_count < MAX_ITEMS) test_codes[test_code_count++] = code;
  pthread_mutex_unlock(&mutex);
}

EXPORT void add_instant_event(int32_t code) { record(0, NULL, 0, "add_instant_event event=%d", code); }

EXPORT void add_instant_event_with_descriptor(int32_t code, int64_t descriptor) {
  record(0, NULL, 0, "add_instant_event_with_descriptor event=%d descriptor=%lld", code, (long long)descriptor);
}

EXPORT void add_instant_event_with_metric(int32_t code, int64_t metric) {
  record(0, NULL, 0, "add_instant_event_with_metric event=%d metric=%lld", code, (long long)metric);
}

EXPORT void add_instant_event_with_serialized_details(int32_t code, const uint8_t *details, int32_t size) {
  record(0, details, size, "add_instant_event_with_serialized_details event=%d", code);
}

EXPORT void add_instant_event_with_descriptor_and_serialized_details(int32_t code, int64_t descriptor,
                                                                     const uint8_t *details, int32_t size) {
  record(0, details, size, "add_instant_event_with_descriptor_and_serialized_details event=%d descriptor=%lld",
         code, (long long)descriptor);
}

EXPORT void add_instant_event_with_metric_and_serialized_details(int32_t code, int64_t metric,
                                                                 const uint8_t *details, int32_t size) {
  record(0, details, size, "add_instant_event_with_metric_and_serialized_details event=%d metric=%lld", code,
         (long long)metric);
}

EXPORT void add_instant_event_with_package_name(int32_t code, const char *package) {
  record(0, NULL, 0, "add_instant_event_with_package_name event=%d package=%s", code, TEXT(package));
}

EXPORT void add_instant_event_with_package_details(int32_t code, const char *package, const char *version,
                                                   int32_t version_code) {
  record(0, NULL, 0, "add_instant_event_with_package_details event=%d package=%s version=%s version_code=%d",
         code, TEXT(package), TEXT(version), version_code);
}

EXPORT void add_instant_event_with_descriptor_and_package_name(int32_t code, int64_t descriptor,
                                                               const char *package) {
  record(0, NULL, 0, "add_instant_event_with_descriptor_and_package_name event=%d descriptor=%lld package=%s",
         code, (long long)descriptor, TEXT(package));
}

EXPORT void add_instant_event_with_descriptor_and_package_details(int32_t code, int64_t descriptor,
                                                                  const char *package, const char *version,
                                                                  int32_t version_code) {
  record(0, NULL, 0,
         "add_instant_event_with_descriptor_and_package_details event=%d descriptor=%lld package=%s "
         "version=%s version_code=%d",
         code, (long long)descriptor, TEXT(package), TEXT(version), version_code);
}

EXPORT void add_instant_event_with_metric_and_package_name(int32_t code, int64_t metric, const char *package) {
  record(0, NULL, 0, "add_instant_event_with_metric_and_package_name event=%d metric=%lld package=%s", code,
         (long long)metric, TEXT(package));
}

EXPORT void add_instant_event_with_metric_and_package_details(int32_t code, int64_t metric, const char *package,
                                                              const char *version, int32_t version_code) {
  record(0, NULL, 0,
         "add_instant_event_with_metric_and_package_details event=%d metric=%lld package=%s version=%s "
         "version_code=%d",
         code, (long long)metric, TEXT(package), TEXT(version), version_code);
}

EXPORT void increment_high_frequency_event(int32_t code) {
  record(0, NULL, 0, "increment_high_frequency_event event=%d", code);
}

EXPORT bool merge_summarized_metric(int32_t code, const uint8_t *details, int32_t size) {
  return record(0, details, size, "merge_summarized_metric event=%d", code);
}

EXPORT void increment_high_frequency_event_step(int32_t code, int64_t step) {
  record(0, NULL, 0, "increment_high_frequency_event_step event=%d step=%lld", code, (long long)step);
}

EXPORT void increment_high_frequency_descriptor_event(int32_t code, int64_t descriptor) {
  record(0, NULL, 0, "increment_high_frequency_descriptor_event event=%d descriptor=%lld", code,
         (long long)descriptor);
}

EXPORT void increment_high_frequency_descriptor_event_step(int32_t code, int64_t descriptor, int64_t step) {
  record(0, NULL, 0, "increment_high_frequency_descriptor_event_step event=%d descriptor=%lld step=%lld", code,
         (long long)descriptor, (long long)step);
}

EXPORT void increment_histogram_metric(int32_t code, int64_t metric) {
  record(0, NULL, 0, "increment_histogram_metric event=%d metric=%lld", code, (long long)metric);
}

EXPORT uint64_t start_duration_event(int32_t code) { return start_duration(0, code); }

EXPORT bool end_duration_event(uint64_t id) { return finish_duration(0, id, "end_duration_event"); }

EXPORT bool cancel_duration_event(uint64_t id) { return finish_duration(0, id, NULL); }

EXPORT void add_duration_event(int32_t code, int64_t duration_ms) {
  record(0, NULL, 0, "add_duration_event event=%d duration=%lld", code, (long long)duration_ms);
}

EXPORT void start_new_session(void) {
  pthread_mutex_lock(&mutex);
  session_number++;
  batch.len = 0;
  pthread_mutex_unlock(&mutex);
}

EXPORT void shutdown_recorder(void) {
  pthread_mutex_lock(&mutex);
  clear_accounts();
  pthread_mutex_unlock(&mutex);
}

/* A line with the session's settings, then the batch's lines, cut to fit len bytes with the NUL. */
EXPORT void get_last_batch_debug_string(char *out, int32_t len) {
  if (!out || len <= 0) return;
  buffer text = {0};
  pthread_mutex_lock(&mutex);
  appendf(&text, "session=%lld log_source=%d cookie=%s oauth=%s experiment=%s keyed=", (long long)session_number,
          log_source, TEXT(cookie), TEXT(oauth_token), TEXT(experiment_token));
  for (int i = 0; i < keyed_token_count; i++) appendf(&text, "%s%d:%s", i ? "," : "", keyed_tokens[i].key, keyed_tokens[i].hex);
  append(&text, " test_codes=", 12);
  for (int i = 0; i < test_code_count; i++) appendf(&text, "%s%d", i ? "," : "", test_codes[i]);
  append(&text, " accounts=", 10);
  for (int i = 0; i < account_count; i++) appendf(&text, "%s%d:%s", i ? "," : "", accounts[i].id, TEXT(accounts[i].token));
  append(&text, "\n", 1);
  if (batch.len) append(&text, batch.data, batch.len);
  pthread_mutex_unlock(&mutex);
  size_t size = text.len < (size_t)len - 1 ? text.len : (size_t)len - 1;
  memcpy(out, text.data, size);
  out[size] = '\0';
  free(text.data);
}

EXPORT int32_t add_account(void) {
  pthread_mutex_lock(&mutex);
  int32_t id = 0;
  if (account_count < MAX_ITEMS) {
    id = next_account_id++;
    accounts[account_count++] = (account){id, NULL};
  }
  pthread_mutex_unlock(&mutex);
  return id;
}

EXPORT bool remove_account(int32_t id) {
  pthread_mutex_lock(&mutex);
  int i = find_account(id);
  if (i >= 0) {
    free(accounts[i].token);
    accounts[i] = accounts[--account_count];
  }
  pthread_mutex_unlock(&mutex);
  return i >= 0;
}

EXPORT bool set_access_token_for_account(int32_t id, const char *token) {
  pthread_mutex_lock(&mutex);
  int i = find_account(id);
  if (i >= 0) replace(&accounts[i].token, token ? strdup(token) : NULL);
  pthread_mutex_unlock(&mutex);
  return i >= 0;
}

EXPORT bool add_instant_event_for_account(int32_t id, int32_t code, const uint8_t *details, int32_t size) {
  return record(id, details, size, "add_instant_event_for_account event=%d", code);
}

EXPORT bool increment_high_frequency_event_for_account(int32_t id, int32_t code, int64_t step) {
  return record(id, NULL, 0, "increment_high_frequency_event_for_account event=%d step=%lld", code,
                (long long)step);
}

EXPORT bool increment_high_frequency_descriptor_event_for_account(int32_t id, int32_t code, int64_t descriptor,
                                                                  int64_t step, const uint8_t *details,
                                                                  int32_t size) {
  return record(id, details, size,
                "increment_high_frequency_descriptor_event_for_account event=%d descriptor=%lld step=%lld", code,
                (long long)descriptor, (long long)step);
}

EXPORT bool increment_histogram_metric_for_account(int32_t id, int32_t code, int64_t metric,
                                                   const uint8_t *details, int32_t size) {
  return record(id, details, size, "increment_histogram_metric_for_account event=%d metric=%lld", code,
                (long long)metric);
}

EXPORT bool merge_summarized_metric_for_account(int32_t id, int32_t code, const uint8_t *details, int32_t size) {
  return record(id, details, size, "merge_summarized_metric_for_account event=%d", code);
}

EXPORT uint64_t start_duration_event_for_account(int32_t id, int32_t code) { return start_duration(id, code); }

EXPORT bool end_duration_event_for_account(int32_t id, uint64_t duration_id) {
  return finish_duration(id, duration_id, "end_duration_event_for_account");
}

EXPORT bool cancel_duration_event_for_account(int32_t id, uint64_t duration_id) {
  return finish_duration(id, duration_id, NULL);
}

EXPORT bool add_duration_event_for_account(int32_t id, int32_t code, int64_t duration_ms) {
  return record(id, NULL, 0, "add_duration_event_for_account event=%d duration=%lld", code,
                (long long)duration_ms);
}

EXPORT bool increment_summarized_metric_for_account(int32_t id, int32_t code, int64_t metric,
                                                    const uint8_t *details, int32_t size) {
  return record(id, details, size, "increment_summarized_metric_for_account event=%d metric=%lld", code,
                (long long)metric);
}
