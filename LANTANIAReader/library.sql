-- The reader's library file: rebuild library.db with `sqlite3 library.db < library.sql`.
PRAGMA application_id = 1498695244;
PRAGMA user_version = 1;

-- Ids are paths; a chapter names its book's id as parent, a top-level entry ''.
CREATE TABLE entries (
    locale TEXT NOT NULL,
    id TEXT NOT NULL,
    section TEXT NOT NULL,
    title TEXT NOT NULL,
    summary TEXT NOT NULL DEFAULT '',
    category TEXT NOT NULL DEFAULT '',
    date TEXT NOT NULL DEFAULT '',
    url TEXT NOT NULL,
    parent TEXT NOT NULL DEFAULT '',
    rank INTEGER NOT NULL DEFAULT 0,
    search TEXT NOT NULL DEFAULT '',
    body TEXT NOT NULL DEFAULT '',
    -- [id, title, level, public?] for each heading of body
    headings TEXT NOT NULL DEFAULT '[]',
    PRIMARY KEY (locale, id)
);

-- ArticleDetails as JSON: the published edition's version and revision, figures, attachments.
CREATE TABLE reading_details (
    locale TEXT NOT NULL,
    id TEXT NOT NULL,
    data TEXT NOT NULL,
    PRIMARY KEY (locale, id)
);

-- Images that bodies reference as ytf://asset/<id>, where id is the SHA-256 of body.
CREATE TABLE assets (
    id TEXT PRIMARY KEY,
    mime TEXT NOT NULL,
    body BLOB NOT NULL
);

INSERT INTO entries (locale, id, section, title, summary, category, date, url, parent, rank, search, body, headings) VALUES
('en', '/blog/hello-world', 'blog', 'Hello, world', 'The first letter from the reader.', 'Notes', '2026-03-02', 'https://publisher.example/en/blog/hello-world', '', 0, 'greeting welcome',
 '<h2 id="intro">Introduction</h2><p>Welcome to the reader.</p><figure><img src="ytf://asset/ea2c888381c06e363fad24c7c1d6c5e3a9222683e55cae414927824319c0adee" alt="A dot"></figure><h3 id="details">Details</h3><p>More to come.</p>',
 '[["intro","Introduction",2,true],["details","Details",3]]'),
('en', '/journal/spring-notes', 'journal', 'Spring notes', 'What the garden said in March.', 'Notes', '2026-03-20', 'https://publisher.example/en/journal/spring-notes', '', 0, 'garden season',
 '<h2 id="march">March</h2><p>Rain, then sun.</p>', '[["march","March",2,true]]'),
('en', '/research/reading-habits', 'research', 'Reading habits', 'How long a page holds a reader.', 'Studies', '2026-01-15', 'https://publisher.example/en/research/reading-habits', '', 0, 'attention survey',
 '<h2 id="method">Method</h2><p>Forty readers, one month.</p>', '[["method","Method",2,true]]'),
('en', '/books/quiet-garden', 'books', 'The Quiet Garden', 'A book in two chapters.', 'Books', '2025-11-01', 'https://publisher.example/en/books/quiet-garden', '', 0, 'book',
 '<p>The chapters are in Chinese.</p>', '[]'),
('en', '/meditation/breathing', 'meditation', 'Breathing', 'Ten minutes, eyes closed.', 'Practice', '2026-02-10', 'https://publisher.example/en/meditation/breathing', '', 0, 'calm breath',
 '<p>Breathe in, breathe out.</p>', '[]'),
('zh', '/blog/hello-world', 'blog', '你好，世界', '读者的第一封信。', '随笔', '2026-03-02', 'https://publisher.example/zh/blog/hello-world', '', 0, '问候',
 '<h2 id="intro">引言</h2><p>欢迎。</p>', '[["intro","引言",2,true]]'),
('zh', '/books/quiet-garden', 'books', '静园', '两章的书。', '书籍', '2025-11-01', 'https://publisher.example/zh/books/quiet-garden', '', 0, '书',
 '<p>目录见各章。</p>', '[]'),
('zh', '/books/quiet-garden/chapter-1', 'books', '第一章 种子', '开始。', '书籍', '2025-11-01', 'https://publisher.example/zh/books/quiet-garden/chapter-1', '/books/quiet-garden', 1, '种子',
 '<p>一粒种子。</p>', '[]'),
('zh', '/books/quiet-garden/chapter-2', 'books', '第二章 雨', '继续。', '书籍', '2025-11-01', 'https://publisher.example/zh/books/quiet-garden/chapter-2', '/books/quiet-garden', 2, '雨水',
 '<p>一场雨。</p>', '[]'),
('zh', '/meditation/breathing', 'meditation', '呼吸', '十分钟。', '练习', '2026-02-10', 'https://publisher.example/zh/meditation/breathing', '', 0, '呼吸',
 '<p>吸气，呼气。</p>', '[]');

INSERT INTO reading_details (locale, id, data) VALUES
('en', '/blog/hello-world', '{"contentID":"blog:hello-world","version":"1.2","revision":"af90746eead4967f207f9ff0eca303f8b48cd272984635b124be4937482031e1","originalURL":"https://publisher.example/en/blog/hello-world","figures":[],"attachments":[{"id":"hello-world-pdf","kind":"pdf","locale":"en","version":"1.2","url":"https://publisher.example/reader/v1/attachments/hello-world.pdf","sha256":"2c26b46b68ffc68ff99b453c1d30413413422d706483bfa0f98a5e886266e7ae","bytes":3,"mimeType":"application/pdf","permissions":{"download":true,"edit":false}}]}');

INSERT INTO assets (id, mime, body) VALUES
('ea2c888381c06e363fad24c7c1d6c5e3a9222683e55cae414927824319c0adee', 'image/png', X'89504e470d0a1a0a0000000d4948445200000001000000010802000000907753de0000000c49444154789c633860a50d0002e30126a793f24d0000000049454e44ae426082');
